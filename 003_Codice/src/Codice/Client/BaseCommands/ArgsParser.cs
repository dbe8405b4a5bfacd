/*
 * Splits a tool command line into a program and its arguments. An optional leading /nowindow or
 * /window switch overrides the window flag passed in. The constructor calls Parse once for the
 * first token and, only when that token was a switch, again on the remainder.
 */
namespace Codice.Client.BaseCommands
{
    public class ArgsParser
    {
        public ArgsParser(string args, bool bNoWindow)
        {
            mNoWindow = bNoWindow;

            // Null or empty input leaves Program and Args as string.Empty and NoWindow as given.
            if (args == string.Empty || args == null)
                return;

            string program, aux;
            Parse(args, out program, out aux);

            // The switch is matched case-insensitively; e.g. "/NOWINDOW tool.exe -x" gives
            // NoWindow true, Program "tool.exe" and Args "-x".
            switch (program.ToLower())
            {
                case "/nowindow":
                    mNoWindow = true;
                    break;
                case "/window":
                    mNoWindow = false;
                    break;
                default:
                    mProgram = program;
                    mArgs = aux;
                    return;
            }

            Parse(aux, out program, out aux);
            mProgram = program;
            mArgs = aux;
        }

        /// <summary>
        /// A token that starts with ' or " ends at the next same quote; any other token ends at the
        /// next space. E.g. "\"C:\\My Tools\\d.exe\" a b" gives program C:\My Tools\d.exe and args
        /// "a b".
        /// </summary>
        internal static void Parse(string input, out string program, out string args)
        {
            input = input.Trim();

            if (input.Length == 0)
            {
                program = string.Empty;
                args = string.Empty;
                return;
            }

            char style = ' ';
            int first = 0;
            char start = GetStartChar(input);

            if (Escaped(start))
            {
                style = start;
                first = 1;
            }

            // Searching from index 1 skips the opening quote. With no closing quote or no space,
            // the whole trimmed input becomes the program, including any opening quote.
            int last = input.IndexOf(style, 1);

            if (last == -1)
            {
                program = input;
                args = string.Empty;
            }
            else
            {
                program = input.Substring(first, last - first).Trim();
                args = input.Substring(last + 1).Trim();
            }
        }

        public string Program
        {
            get { return mProgram; }
        }

        public string Args
        {
            get { return mArgs; }
        }

        public bool NoWindow
        {
            get { return mNoWindow; }
        }

        static char GetStartChar(string args)
        {
            return args[0];
        }

        static bool Escaped(char c)
        {
            return c == '\"' || c == '\'';
        }

        bool mNoWindow;
        string mProgram = string.Empty;
        string mArgs = string.Empty;
    }
}
