/*
 * Holds a text file as a list of TextLine objects for diffing and editing, and can load it from
 * disk and save it back. Loading reads raw bytes and skips a leading preamble that matches the
 * encoding. It then cuts lines at \n, \r\n or a lone \r, checking byte parity so UTF-16
 * little-endian line ends are not split; each line keeps its own line-end bytes. Every line
 * carries the file's comparison method and encoding, and changes to either are pushed to existing
 * lines. Editing methods replace, insert or remove lines in place, while SaveAs and GetContent
 * rejoin them and supply a line end where a line lacks one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences
{
    public class TextFile : IFileDiffComparable
    {
        #region Public

        /// <summary>
        /// Assigning the same instance does nothing. A different one is only handed to every
        /// existing line, which uses it when turning its content back into bytes; contents are not
        /// re-decoded.
        /// </summary>
        public Encoding Encoding
        {
            get { return mEncoding; }
            set
            {
                if (mEncoding == value)
                    return;

                mEncoding = value;

                foreach (TextLine line in mLines)
                {
                    line.SetEncoding(mEncoding);
                }
            }
        }

        /// <summary>
        /// Pushes a new method to every line, which also drops each line's cached comparison hash.
        /// </summary>
        public ComparisonMethodTypes ComparisonMethod
        {
            get { return mComparisonMethod; }
            set
            {
                if (mComparisonMethod == value)
                    return;

                mComparisonMethod = value;

                foreach (TextLine line in mLines)
                {
                    line.SetComparisonMethodType(mComparisonMethod);
                }
            }
        }

        /// <summary>
        /// Byte length of the file as read, set only by BinaryReadComplete and compared by Equals.
        /// </summary>
        public int Size { get { return mSize; } }

        public int NumElements { get { return mLines.Count; } }

        /// <summary>
        /// An index at or past the end returns null; otherwise the line is encoded with no extra
        /// line end.
        /// </summary>
        public virtual byte[] GetRawContent(int index, bool includeEncodingPreamble)
        {
            if (index < mLines.Count)
            {
                return mLines[index].GetRawContent(includeEncodingPreamble, string.Empty);
            }

            return null;
        }

        public virtual string GetString(int index)
        {
            if (index >= mLines.Count || index < 0)
                return null;

            TextLine line = mLines[index];
            return line != null ? line.Content : null;
        }

        /// <summary>
        /// Joins lines from startIndex up to but not including endIndex, adding a forced line end
        /// after every joined line except the last. When endIndex is not greater than startIndex,
        /// the result is empty.
        /// </summary>
        public virtual string GetContent(int startIndex, int endIndex)
        {
            StringBuilder builder = new StringBuilder();

            int currentLineIndex = startIndex;
            while (currentLineIndex < endIndex)
            {
                string currentLine = GetString(currentLineIndex);

                builder.Append(currentLine);

                if (currentLineIndex != endIndex - 1)
                    builder.Append(GetForcedEolForFileLine(this,
                        currentLineIndex));

                currentLineIndex++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// A line already ending in \r or \n needs nothing. Otherwise it borrows the previous
        /// line's line end, which may be empty. The first line borrows from the next line instead,
        /// falling back to Environment.NewLine.
        /// </summary>
        static string GetForcedEolForFileLine(TextFile file, int line)
        {
            if (TextLine.HasEol(file.GetString(line)))
                return string.Empty;

            if (line != 0)
                return TextLine.GetEolFromString(file.GetString(line - 1));

            string nextLine = file.GetString(line + 1);

            return TextLine.HasEol(nextLine) ?
                TextLine.GetEolFromString(nextLine) :
                Environment.NewLine;
        }

        /// <summary>
        /// An index at or past the end returns an empty string instead of a line.
        /// </summary>
        public object GetElement(int index)
        {
            if (index < mLines.Count)
            {
                return mLines[index];
            }

            return "";
        }
                
        /// <summary>
        /// Counts a line's leading whitespace, but only when the comparison method ignores white
        /// space: "  x" gives 2, and other methods give 0. The count is taken from the element's
        /// string form.
        /// </summary>
        public int GetTrimmedWhiteSpacesCount(int line)
        {
            if (mComparisonMethod != ComparisonMethodTypes.IgnoreWhiteSpaces &&
                mComparisonMethod != ComparisonMethodTypes.IgnoreEolWhiteSpaces)
                return 0;

            return GetElement(line).ToString().Length - 
                GetElement(line).ToString().TrimStart().Length;
        }

        public int AddLine(string line)
        {
            mLines.Add(new TextLine(line, mComparisonMethod, mEncoding));

            return  mLines.Count - 1;
        }

        /// <summary>
        /// Only the content is copied; the new line takes this file's comparison method and
        /// encoding.
        /// </summary>
        public int AddLine(TextLine line)
        {
            mLines.Add(new TextLine(line.Content, mComparisonMethod, mEncoding));

            return mLines.Count - 1;
        }

        /// <summary>
        /// Inserting at Count appends; any smaller position shifts later lines down.
        /// </summary>
        public void InsertLine(int position, string line)
        {
            TextLine newLine = new TextLine(line, mComparisonMethod, mEncoding);            
            if (position == mLines.Count)
            {
                AddLine(line);
            }
            else
            {
                mLines.Insert(position, newLine);
            }
        }

        public void ReplaceLine(int position, string line)
        {
            mLines[position] = new TextLine(line, mComparisonMethod, mEncoding);
        }

        public void ReplaceRange(int initialPosition, int endPosition, StringCollection lines)
        {
            int linesToRemove = endPosition - initialPosition + 1;
            int linesToAdd = lines.Count;
            int i;
            if (linesToRemove <= linesToAdd)
            {
                i = 0;
                for (; i < linesToRemove; i++)
                {
                    mLines[initialPosition++] = new TextLine(lines[i], mComparisonMethod, mEncoding);
                }

                for (; i < lines.Count; i++)
                {
                    mLines.Insert(initialPosition++, new TextLine(lines[i], mComparisonMethod, mEncoding));
                }
            }
            else
            {
                i = 0;
                for (; i < lines.Count; i++)
                {

                    mLines[initialPosition++] = new TextLine(lines[i], mComparisonMethod, mEncoding);
                }

                for (; i < linesToRemove; i++)
                {
                    // initialPosition stays put, because each removal shifts the next leftover
                    // line down into it.
                    mLines.RemoveAt(initialPosition);
                }

            }
        }

        public void RemoveLine(int position)
        {
            mLines.RemoveAt(position);
        }

        /// <summary>
        /// Removing at the same position repeatedly deletes numLines consecutive lines, because
        /// each removal shifts the next one down.
        /// </summary>
        public void RemoveLines(int position, int numLines)
        {
            for (int i = 0; i < numLines; i++)
            {
                mLines.RemoveAt(position);
            }
        }

        #endregion

        #region Private 'contructors'

        private List<TextLine> mLines = new List<TextLine>();

        /// <summary>
        /// Set by Cancel and checked once per byte in BinaryReadComplete; when set, loading stops
        /// and keeps the lines finished so far.
        /// </summary>
        bool mbCanceled = false;

        private int mSize;
        private ComparisonMethodTypes mComparisonMethod;
        private Encoding mEncoding;

        #endregion

        /// <summary>
        /// Starting capacity of the line byte buffer; ReDim doubles it as needed.
        /// </summary>
        public const int LINE_BUFFER_INITIAL_SIZE = 2048;

        public TextFile(Encoding encoding)
        {
            mEncoding = encoding;
        }

        public TextFile(ComparisonMethodTypes comparisonMethod, Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;
        }

        public TextFile(string fileName, ComparisonMethodTypes comparisonMethod, Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;

            BinaryReadComplete(fileName);
        }

        public void Cancel()
        {
            mbCanceled = true;
        }

        /// <summary>
        /// Equal when it is the same object, or another TextFile with the same byte size, the same
        /// line count and pairwise equal lines under TextLine.Equals.
        /// </summary>
        public virtual bool Equals(IDiffComparable file)
        {
            if (this == file)
                return true;

            TextFile textFile = file as TextFile;

            if (textFile == null)
                return false;

            if (textFile.Size != Size)
                return false;

            if (textFile.NumElements != NumElements)
                return false;

            if (textFile.NumElements == 0 && NumElements == 0)
                return true;

            for (int i = 0; i < NumElements; i++)
            {
                if (!mLines[i].Equals(textFile.mLines[i]))
                    return false;
            }

            return true;
        }

        private byte[] GetEncodingPreamble()
        {
            if (mEncoding != null)
            {
                return mEncoding.GetPreamble();
            }

            return new byte[0];
        }

        /// <summary>
        /// Opens the file for reading while letting others read and write it, through a 4 MiB
        /// buffer. The line buffer is reused across lines, and linePosition counts the bytes of the
        /// current line. ProcessEndOfLine returns the new count, 0 after a finished line, or -1 at
        /// end of file. Bytes left after the last line end become a final line.
        /// </summary>
        public void BinaryReadComplete(string fileName)
        {
            FileStream fs = new FileStream(
                fileName, 
                FileMode.Open, 
                FileAccess.Read,
                FileShare.ReadWrite);
                
            BufferedStream br = new BufferedStream(fs, 4194304);

            try
            {
                // Size is taken from the stream length before the preamble is skipped, so it
                // includes the preamble bytes.
                mSize = (int)fs.Length;
                ProcessEncodingPreamble(br);

                byte[] lineBuffer = new byte[LINE_BUFFER_INITIAL_SIZE];

                int linePosition = 0;
                int readedByte;
                while ((readedByte = br.ReadByte()) != -1)
                {
                    // Canceling returns without adding the partial line being read.
                    if (mbCanceled) return;

                    AppendByteToLine((byte)readedByte, linePosition++, ref lineBuffer);

                    linePosition = ProcessEndOfLine(readedByte, linePosition, br, ref lineBuffer);
                    if (linePosition == -1)
                        return;
                }

                if (linePosition == 0) return;

                AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
            }            
            finally
            {
                br.Close();
                fs.Close();
            }
        }

        private void AppendByteToLine(byte readedByte, int position, ref byte[] lineBuffer)
        {
            if (position >= lineBuffer.Length)
            {
                lineBuffer = ReDim(lineBuffer);
            }

            lineBuffer[position] = readedByte;
        }

        /// <summary>
        /// Consumes the encoding preamble when the file starts with it. On the first mismatching
        /// byte the stream is rewound to position 0, so no content byte is lost. A null encoding,
        /// or one without a preamble, reads nothing here.
        /// </summary>
        private void ProcessEncodingPreamble(BufferedStream br)
        {
            // NOTE: Clean preamble with the byte order mark, ignoreing preamble...
            byte[] encodingPreamble = GetEncodingPreamble();

            if (encodingPreamble.Length == 0)
                return;

            int currentPreambleIndex = 0;
            while (currentPreambleIndex < encodingPreamble.Length)
            {
                int currentReadedByte = br.ReadByte();

                if (currentReadedByte == -1)
                    return;

                if (((byte)currentReadedByte) != encodingPreamble[currentPreambleIndex])
                {
                    br.Position = 0;
                    return;
                }

                currentPreambleIndex++;
            }
        }

        /// <summary>
        /// Called after readedByte has been appended, so linePosition is the line length including
        /// that byte. Line-end bytes stay in the line. Parity matters because in UTF-16
        /// little-endian a newline is the byte pair 0A 00 starting at an even offset; a 0A or 0D at
        /// an even offset followed by a nonzero byte is part of some other character. Read-ahead
        /// bytes that do not belong to the current line start the next one and are fed back through
        /// this method, since they may themselves end a line.
        /// </summary>
        private int ProcessEndOfLine(int readedByte, int linePosition, 
            BufferedStream br, ref byte[] lineBuffer)
        {
            switch (readedByte)
            {
                case '\n': // unix
                {
                    // A \n at an odd offset ends the line at once.
                    if (linePosition % 2 == 0)
                    {
                        AddLine(new TextLine(lineBuffer, linePosition, 
                            mComparisonMethod, mEncoding));
                        return 0;
                    }

                    int utf16ReadedByte = br.ReadByte();
                    if (utf16ReadedByte > 0 && IsUtf16LittleEndian())
                    {
                        AppendByteToLine(
                            (byte)utf16ReadedByte, linePosition++, ref lineBuffer);
                        return linePosition;
                    }

                    // A zero byte after \n completes a two-byte newline, which is kept with the
                    // line.
                    if (utf16ReadedByte == 0)
                    {
                        AppendByteToLine(
                            (byte)utf16ReadedByte, linePosition++ , ref lineBuffer);

                        AddLine(new TextLine(lineBuffer, linePosition, 
                            mComparisonMethod, mEncoding));
                        return 0;
                    }

                    AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));

                    if (utf16ReadedByte == -1)
                    {
                        return -1;
                    }

                    AppendByteToLine((byte)utf16ReadedByte, 0, ref lineBuffer);
                    return ProcessEndOfLine(utf16ReadedByte, 1, br, ref lineBuffer);
                }

                case '\r': // win or mac
                {
                    int secondEolByte = br.ReadByte();
                    if (secondEolByte == -1)
                    {
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return -1;
                    }

                    // In UTF-16 little-endian, a \r at an even offset followed by a nonzero byte
                    // is the low byte of another character, so the line continues.
                    if (secondEolByte != 0 && linePosition % 2 == 1 && IsUtf16LittleEndian())
                    {
                        AppendByteToLine((byte)secondEolByte, linePosition++, ref lineBuffer);
                        return linePosition;
                    }
                    
                    if (secondEolByte == '\n') // win
                    {
                        AppendByteToLine((byte)secondEolByte, linePosition++ , ref lineBuffer);

                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }

                    // Any other nonzero byte means a lone \r ended the line, and that byte opens
                    // the next line.
                    if (secondEolByte != 0)
                    {
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));

                        AppendByteToLine((byte)secondEolByte, 0, ref lineBuffer);
                        return ProcessEndOfLine(secondEolByte, 1, br , ref lineBuffer);
                    }

                    // The zero is appended now only when \r sat at an even offset (0D 00 0A 00).
                    // At an odd offset (00 0D 00 0A) it is held back, because it belongs to the
                    // line end only if \n follows; otherwise it opens the next line.
                    bool needsInitialAppend = linePosition % 2 == 0;
                    if (!needsInitialAppend)
                    {
                        AppendByteToLine((byte)secondEolByte, linePosition++, ref lineBuffer);
                    }

                    int thirdByte = br.ReadByte();

                    if (thirdByte == '\n')
                    {
                        if (needsInitialAppend)
                        {
                            AppendByteToLine((byte)secondEolByte, linePosition++, ref lineBuffer);
                            AppendByteToLine((byte)thirdByte, linePosition++, ref lineBuffer);

                            AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                            return 0;
                        }

                        AppendByteToLine((byte)thirdByte, linePosition++, ref lineBuffer);

                        // Reads the byte after \n to finish the four-byte line end; at end of file
                        // the line is added without it.
                        int fourthByte = br.ReadByte();

                        if (fourthByte != -1)
                        {
                            AppendByteToLine((byte)fourthByte, linePosition++, ref lineBuffer);
                        }

                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));    
                        
                        return 0;
                    }

                    AddLine(new TextLine(lineBuffer, linePosition , mComparisonMethod, mEncoding));

                    if (thirdByte == -1)
                    {
                        return -1;
                    }

                    linePosition = 0;

                    if (needsInitialAppend)
                    {
                        AppendByteToLine((byte)secondEolByte, linePosition++, ref lineBuffer);
                    }

                    AppendByteToLine((byte)thirdByte, linePosition++, ref lineBuffer);
                    return ProcessEndOfLine(thirdByte, linePosition , br, ref lineBuffer);
                }
            }

            return linePosition;
        }

        /// <summary>
        /// Doubles the capacity and copies the old bytes, for example from 2048 to 4096.
        /// </summary>
        private byte[] ReDim(byte[] initialArray)
        {
            byte[] returnArray = new byte[initialArray.Length * 2];
            Array.Copy(initialArray, returnArray, initialArray.Length);

            return returnArray;
        }

        private bool IsUtf16LittleEndian()
        {
            return mEncoding != null && mEncoding.CodePage == Encoding.Unicode.CodePage;
        }

        /// <summary>
        /// Writes the lines back in order, skipping null lines and lines marked IsDeleted. Every
        /// line but the last gets a forced line end when it lacks one, and only the line at index 0
        /// writes the encoding preamble.
        /// </summary>
        public void SaveAs(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                for (int i = 0; i < mLines.Count; i ++)
                {
                    TextLine line = mLines[i];
                    if (line == null || line.IsDeleted)
                    {
                        continue;
                    }

                    string forcedEol = i < mLines.Count - 1 ? 
                        GetForcedEolForFileLine(this, i) : 
                        string.Empty;

                    bool includeEncodingPreamble = i == 0;                    
                    byte[] content = line.GetRawContent(includeEncodingPreamble, forcedEol);
                    fs.Write(content, 0, content.Length);
                }
            }
        }
    }
}
