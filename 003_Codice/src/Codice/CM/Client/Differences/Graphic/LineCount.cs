/*
 * Counts the lines in a string, treating \r\n, a lone \r and a lone \n each as one break. Null
 * gives 0, an empty string gives 1, and "a\r\nb\n" gives 3.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public static class LineCount
    {
        public static int GetLineCount(string input)
        {
            if (input == null)
                return 0;

            int lineCount = 1;
            int textLength = input.Length;
            for (int i = 0; i != textLength; i++)
            {
                switch (input[i])
                {
                    case '\r':
                        {
                            lineCount++;

                            // Skips the \n of a \r\n pair so the pair counts as one break.
                            if ((i + 1 != textLength) && (input[i + 1] == '\n'))
                                i++;

                            break;
                        }
                    case '\n':
                        {
                            lineCount++;
                            break;
                        }
                }
            }
            return lineCount;
        }
    }
}
