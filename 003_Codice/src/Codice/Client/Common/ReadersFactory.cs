/*
 * Chooses a console input reader. Shell mode on Windows reads the native standard input handle,
 * other console cases use the Console-based reader, and scripted runs read answers from a file.
 */
using System.Text;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class ReadersFactory
    {
        public static IConsoleReader GetConsoleReaderForShellMode(Encoding encoding)
        {
            if (PlatformIdentifier.IsWindows())
                return new Win32NativeConsoleReader(encoding);

            return GetConsoleReader(encoding);
        }

        public static IConsoleReader GetConsoleReader(Encoding encoding)
        {
            return new ShellConsoleReader(encoding);
        }

        public static IConsoleReader GetFileInputReader(string inputFile, Encoding encoding)
        {
            return new FileConsoleReader(inputFile, encoding);
        }
    }
}
