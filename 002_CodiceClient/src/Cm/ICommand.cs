using Codice.Client.Common;

namespace Codice.Client.Cm
{
    /// <summary>
    /// A command of the command line: runs with its arguments and describes itself for help.
    /// </summary>
    public interface ICommand
    {
        int Execute(CommandLineArguments cla);

        string GetDescription(CommandLineArguments cla);

        string GetUsage(CommandLineArguments cla);

        string GetHelp(CommandLineArguments cla);

        void SetConsolePrinter(IConsolePrinter printer);

        void SetConsoleReader(IConsoleReader reader);
    }
}
