/*
 * Creates and tracks temporary file paths so that they can all be deleted together. RemoveTmpFiles
 * deletes every tracked file and then forgets them.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    internal class TmpFiles
    {
        internal string GetTmpFile()
        {
            string result = TempPath.GetTempFilePathWithExtension(null);
            mTmpFiles.Add(result);
            return result;
        }

        internal void AddTmpFile(string path)
        {
            mTmpFiles.Add(path);
        }

        /// <summary>
        /// The name is a new GUID split into a two-character folder and the rest, placed under
        /// p4sync in the temp path, with '.pulled' plus the file's extension appended. An extension
        /// with characters that are invalid in file names falls back to '.pulled' alone. For
        /// example, GUID 3f2a… for a.cs gives &lt;temp&gt;/p4sync/3f/2a….pulled.cs when the
        /// extension lookup returns .cs.
        /// </summary>
        internal string GetTmpFileWithExtension(string fileName)
        {
            string extension =
                EXTENSION + PathHelper.GetExtensionCmPath(fileName);

            if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                extension = EXTENSION;

            string result = GetShardedTempFilePathWithExtension(extension);
            mTmpFiles.Add(result);
            return result;
        }

        internal void RemoveTmpFiles()
        {
            foreach (string tmpFile in mTmpFiles)
            {
                try
                {
                    // Attributes such as read-only are cleared first, since File.Delete fails on
                    // read-only files. Any failure is ignored so that the remaining files are
                    // still tried.
                    File.SetAttributes(tmpFile, FileAttributes.Normal);
                    File.Delete(tmpFile);
                }
                catch { }
            }

            mTmpFiles.Clear();
        }

        static string GetShardedTempFilePathWithExtension(string extension)
        {
            string tmpName = System.Guid.NewGuid().ToString();

            string relSubPath = Path.Combine(
                "p4sync", Path.Combine(tmpName.Substring(0, 2), tmpName.Substring(2)));

            return Path.Combine(TempPath.GetTempPath(), relSubPath) + extension;
        }

        const string EXTENSION = ".pulled";

        List<string> mTmpFiles = new List<string>();
    }
}
