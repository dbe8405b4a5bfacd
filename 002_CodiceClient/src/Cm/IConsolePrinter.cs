using System.Text;

namespace Codice.Client.Cm
{
    /// <summary>
    /// Where a command writes its output and its errors: the console or a file.
    /// </summary>
    public interface IConsolePrinter
    {
        void SetEncoding(Encoding encoding);

        void Write(string msg);

        void WriteLine(string msg);

        void WriteError(string msg);

        void WriteErrorLine(string msg);

        void Close();
    }
}
