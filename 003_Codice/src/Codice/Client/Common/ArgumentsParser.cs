/*
 * Splits a command line into arguments at spaces, with double quotes grouping text that contains
 * spaces. A single pass switches between the Regular and DoubleQuote states. Quote characters are
 * dropped, and AddParsedResult closes each token at an unquoted space.
 */
using System.Text;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class ArgumentsParser
    {
        public static string[] ParseArguments(string line)
        {
            List<string> result = new List<string>();

            ParserStatus status = ParserStatus.Regular;
            StringBuilder current = new StringBuilder();

            // Trace: move "a b" c gives [move, a b, c], and x"y z" gives [xy z] because quotes
            // don't end a token. Only the space character separates arguments; tabs stay inside
            // them.
            foreach (char c in line)
            {
                switch (c)
                {
                    case ' ':
                        if (status == ParserStatus.DoubleQuote)
                        {
                            current.Append(c);
                            break;
                        }

                        current = AddParsedResult(current, result);
                        break;

                    // A quote only toggles the state and is never appended, so a literal quote
                    // can't be passed. An unterminated quote keeps the rest of the line in the
                    // final token.
                    case '\"':
                        if (status == ParserStatus.Regular)
                        {
                            status = ParserStatus.DoubleQuote;
                            break;
                        }

                        status = ParserStatus.Regular;
                        break;

                    default:
                        current.Append(c);
                        break;
                }
            }

            // The last token has no space after it to close it, so it is added here, and only when
            // non-empty.
            if (current.Length > 0)
                result.Add(current.ToString());

            return result.ToArray();
        }

        /// <summary>
        /// Consecutive spaces, or an empty "" argument, leave only blank text; the same builder is
        /// then returned and nothing is added. For example, a "" b yields just [a, b].
        /// </summary>
        static StringBuilder AddParsedResult(
            StringBuilder current, List<string> result)
        {
            string sCurrent = current.ToString().Trim();

            if (sCurrent.Length == 0)
                return current;

            result.Add(sCurrent);
            return new StringBuilder();
        }

        enum ParserStatus
        {
            Regular,
            DoubleQuote
        }
    }
}
