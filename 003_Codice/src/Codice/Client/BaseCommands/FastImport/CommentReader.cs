using System.Text;

namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads the text of a "data N" command (a commit or tag message), the current line of the
    /// reader being that command, and leaves the reader at the line that follows the text.
    /// </summary>
    class CommentReader
    {
        internal CommentReader(DataSizeReader dataSizeReader)
        {
            mDataSizeReader = dataSizeReader;
        }

        internal string Read(ImportFileReader reader)
        {
            int size = (int)mDataSizeReader.Read(reader.GetCurrentLine());

            byte[] data = new byte[size];
            reader.Read(data, 0, size);

            return Encoding.UTF8.GetString(data);
        }

        readonly DataSizeReader mDataSizeReader;
    }
}
