namespace Codice.Client.Common
{
    public interface IConsoleReader
    {
        string ReadLine();
        void CheckInputsConsumed();
        void Close();
    }
}
