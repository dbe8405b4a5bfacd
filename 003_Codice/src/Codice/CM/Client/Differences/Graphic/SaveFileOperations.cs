/*
 * Writes text to a file after clearing its read-only attribute. The text is written either whole
 * or line by line from LineRange entries, so chosen lines can be left out. A null encoding falls
 * back to EncodingManager.DefaultEncoding, and existing content is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class SaveFileOperations
    {
        public static void SetWritable(string file)
        {
            if (!IsReadOnly(file))
                return;

            // Setting Normal replaces all attributes, not just read-only, and it happens only when
            // the file is read-only.
            File.SetAttributes(file, FileAttributes.Normal);
        }

        public static void SaveAs(
            string fileName,
            string fileContent,
            Encoding encoding)
        {
            // The file must already exist, since File.GetAttributes throws when it does not.
            SetWritable(fileName);
            Encoding writerEncoding = encoding ?? EncodingManager.DefaultEncoding;

            using (StreamWriter writer = 
                new StreamWriter(fileName, false, writerEncoding))
            {
                writer.Write(fileContent);
            }
        }

        public static void SaveAs(
            string fileName,
            string fileContent,
            Encoding encoding,
            List<LineRange> ranges)
        {
            SaveAs(fileName, fileContent, encoding, ranges, new List<int>());
        }

        public static void SaveAs(
            string fileName,
            string fileContent,
            Encoding encoding,
            List<LineRange> ranges,
            List<int> removedLines)
        {
            SetWritable(fileName);
            Encoding writerEncoding = encoding ?? EncodingManager.DefaultEncoding;

            using (StreamWriter writer =
                new StreamWriter(fileName, false, writerEncoding))
            {
                // ranges must cover fileContent in order, and removedLines holds indices into
                // ranges. Each line that is kept is written together with its terminator.
                for (int i = 0; i < ranges.Count; i++)
                {
                    if (removedLines.Contains(i))
                        continue;

                    WriteRange(writer, fileContent, ranges[i]);
                }
            }
        }

        static void WriteRange(
            StreamWriter writer,
            string content,
            LineRange range)
        {
            // Copies characters from StartOffset up to, but not including,
            // EndOffsetIncludingLineTerminator.
            for (int i = range.StartOffset; i < range.EndOffsetIncludingLineTerminator; i++)
                writer.Write(content[i]);
        }

        static bool IsReadOnly(string itemFullPath)
        {
            bool result = (File.GetAttributes(itemFullPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            return result;
        }
    }
}
