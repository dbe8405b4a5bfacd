/*
 * Writes branch explorer layout data as UTF-8 text, one "name value" line per item, through a
 * FileWriter that wraps a StreamWriter. The constructor opens the file, and each named write
 * method puts out the name, a space and the value, then ends the line. Close shuts the wrapper
 * first and then the stream under it, and it must be called once writing is done.
 */
using System.IO;
using System.Text;

using Codice.Utils;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class LayoutPrinter
    {
        const string RECTANGLE_SEPARATOR = ",";
        const string CAPTION = "caption";
        const string TRUE = "true";
        const string FALSE = "false";
        const string NULL = "null";

        StreamWriter mWriter = null;
        FileWriter mFileWriter = null;

        public LayoutPrinter(string filePath) 
        {
            // The false argument overwrites any existing file at this path instead of appending to
            // it.
            mWriter = new StreamWriter(filePath, false, Encoding.UTF8);
            mFileWriter = new FileWriter(mWriter);
        }

        /// <summary>
        /// Closes the FileWriter before the StreamWriter it writes to, so the wrapper is done
        /// before its stream goes away.
        /// </summary>
        public void Close()
        {
            if (mFileWriter != null)
                mFileWriter.Close();

            if (mWriter != null)
                mWriter.Close();
        }

        internal void WriteCaption(string caption)
        {
            // Unlike the other methods, the caption goes through WriteSizeUTF8 with the prefix
            // "caption ".
            mFileWriter.WriteSizeUTF8(CAPTION + " ", caption);
            mFileWriter.WriteEOL();
        }

        /// <summary>
        /// Puts the rectangle on one line as "name X,Y,Width,Height", for example "bounds
        /// 10,20,36,36".
        /// </summary>
        internal void WriteRectangle(string name, BrExRectangle rectangle)
        {
            mFileWriter.Write(name);
            mFileWriter.Write(" ");
            WriteInt(rectangle.X);
            mFileWriter.Write(RECTANGLE_SEPARATOR);
            WriteInt(rectangle.Y);
            mFileWriter.Write(RECTANGLE_SEPARATOR);
            WriteInt(rectangle.Width);
            mFileWriter.Write(RECTANGLE_SEPARATOR);
            WriteInt(rectangle.Height);

            mFileWriter.WriteEOL();
        }

        internal void WriteIntValue(string name, int value)
        {
            mFileWriter.Write(name);
            mFileWriter.Write(" ");
            WriteInt(value);

            mFileWriter.WriteEOL();
        }

        internal void WriteLine(string text)
        {
            mFileWriter.WriteLine(text);
        }

        internal void WriteGuid(string name, System.Guid guid)
        {
            mFileWriter.Write(name);
            mFileWriter.Write(" ");
            WriteGuid(guid);

            mFileWriter.WriteEOL();
        }

        /// <summary>
        /// Writes the literal word "null" as the value, so a reader can tell a missing reference
        /// from a Guid.
        /// </summary>
        internal void WriteNull(string name)
        {
            mFileWriter.Write(name);
            mFileWriter.Write(" ");
            mFileWriter.Write(NULL);

            mFileWriter.WriteEOL();
        }

        internal void WriteBool(string name, bool value)
        {
            mFileWriter.Write(name);
            mFileWriter.Write(" ");
            WriteBool(value);

            mFileWriter.WriteEOL();
        }

        internal void WriteString(string name, string value)
        {
            mFileWriter.Write(name);
            mFileWriter.Write(" ");
            mFileWriter.Write(value);

            mFileWriter.WriteEOL();
        }

        internal void WriteEOL()
        {
            mFileWriter.WriteEOL();
        }


        /// <summary>
        /// Writes lowercase "true" or "false" instead of bool.ToString(), which would give "True"
        /// or "False".
        /// </summary>
        private void WriteBool(bool value)
        {
            if (value)
            {
                mFileWriter.Write(TRUE);
            }
            else mFileWriter.Write(FALSE);
        }


        /// <summary>
        /// Guid.ToString() with no argument gives the hyphenated 32-hex-digit form.
        /// </summary>
        void WriteGuid(System.Guid guid)
        {
            string guidText = guid.ToString();
            mFileWriter.Write(guidText);
        }

        /// <summary>
        /// Writes the integer in plain decimal, with no padding or separators.
        /// </summary>
        void WriteInt(int value)
        {
            string guidText = value.ToString();
            mFileWriter.Write(guidText);
        }
    }
}
