/*
 * Writes text output with '\n' line endings, either to a file appended through an ASCII
 * StreamWriter or to a TextWriter given by the caller. The UTF-8 methods flush the text writer and
 * then write bytes straight to the FileStream, so text and bytes keep their order. With a
 * TextWriter they write the text itself instead. Close flushes and, in file mode, also closes the
 * stream.
 */
using System.IO;
using System.Text;

namespace Codice.Client.BaseCommands
{
    internal class FileWriter
    {
        internal FileWriter(string fileName)
        {
            // OpenOrCreate, followed by moving to the end, appends to an existing file instead of
            // overwriting it.
            mOutput = new FileStream(fileName, FileMode.OpenOrCreate);
            mOutput.Position = mOutput.Length;
            // Text written through this writer is ASCII-encoded, so characters outside ASCII are
            // replaced. WriteUTF8 and WriteSizeUTF8 bypass it and write UTF-8 bytes.
            mWriter = new StreamWriter(mOutput, Encoding.ASCII);
        }

        /// <summary>
        /// With this constructor mOutput stays null, which selects the TextWriter branches below.
        /// </summary>
        internal FileWriter(TextWriter writer)
        {
            mWriter = writer;
        }

        internal void Flush()
        {
            if (mWriter != null) mWriter.Flush();
            if (mOutput != null) mOutput.Flush();
        }

        internal void Close()
        {
            mWriter.Flush();
            if (mOutput != null) mOutput.Close();
        }

        internal void WriteLineFormatted(string format, params object[] text)
        {
            mWriter.Write(format, text);
            mWriter.Write('\n');
        }

        internal void Write(string text)
        {
            mWriter.Write(text);
        }

        internal void WriteLine(string text)
        {
            mWriter.Write(text);
            mWriter.Write('\n');
        }

        /// <summary>
        /// Writes sizetext, then the length and a '\n', then the text. In file mode the length is
        /// the UTF-8 byte count, e.g. "é" gives "2" and two bytes. With a TextWriter it is the
        /// character count, so the same text gives "1".
        /// </summary>
        internal void WriteSizeUTF8(string sizetext, string text)
        {
            Flush();
            if (mOutput != null)
            {
                Write(sizetext);
                byte[] utf8 = GetUTF8(text);
                WriteLine(utf8.Length.ToString());
                // The header must reach the stream before the raw bytes are written directly to
                // it.
                Flush();
                if (utf8.Length > 0)
                {
                    mOutput.Write(utf8, 0, utf8.Length);
                }
            }
            else
            {
                WriteLine(sizetext + text.Length.ToString());
                if (text.Length > 0)
                {
                    Write(text);
                }
            }
        }

        internal void WriteUTF8(string text)
        {
            Flush();
            if (mOutput != null)
            {
                byte[] utf8 = GetUTF8(text);
                mOutput.Write(utf8, 0, utf8.Length);
            }
            else
                mWriter.Write(text);
        }

        internal void WriteEOL()
        {
            mWriter.Write('\n');
        }

        /// <summary>
        /// Requires the file constructor, since it writes to mOutput. Buffered text is not flushed
        /// first, so call Flush beforehand to keep that text ahead of the copied bytes. Copies 32
        /// KB at a time until Read returns zero.
        /// </summary>
        internal void CopyStream(Stream input)
        {
            byte[] buffer = new byte[32768];

            while (true)
            {
                int bytesToWrite = input.Read(buffer, 0, buffer.Length);

                if (bytesToWrite <= 0)
                    break;

                mOutput.Write(buffer, 0, bytesToWrite);
            }
        }

        byte[] GetUTF8(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        FileStream mOutput;
        TextWriter mWriter;
    }
}
