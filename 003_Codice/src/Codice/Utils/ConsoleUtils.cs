/*
 * Console helpers for reading a password without echoing its characters and for picking an output
 * width that falls back to 80 columns.
 */
using System;
using System.Collections.Generic;

namespace Codice.Utils
{
    public class ConsoleUtils
    {
        public static string ReadPassword()
        {
            // Each typed character is pushed as a one-character string so that Backspace can pop
            // the last one.
            Stack<string> password = new Stack<string>();

            ConsoleKeyInfo key = Console.ReadKey(true);

            while (key.Key != ConsoleKey.Enter)
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (password.Count > 0)
                    {
                        // Moves back one column, overwrites the asterisk with a space, then moves
                        // back again so the next asterisk lands in the same place.
                        Console.SetCursorPosition(
                            Console.CursorLeft - 1, Console.CursorTop);
                        Console.Write(' ');
                        Console.SetCursorPosition(
                            Console.CursorLeft - 1, Console.CursorTop);

                        password.Pop();
                    }
                }
                else
                {
                    Console.Write('*');
                    password.Push(key.KeyChar.ToString());
                }
                
                key = Console.ReadKey(true);
            }

            Console.Write(Environment.NewLine);
            // ToArray yields the newest entry first, so the array is reversed: typing a then b
            // gives {"b","a"}, which reverses to "ab".
            var stackItems = password.ToArray();
            Array.Reverse(stackItems);
            var result = String.Join(String.Empty, stackItems);
            return result;
        }

        public static int GetMaxConsoleWidth(int padding)
        {
            try
            {
                int consoleWidth = Console.WindowWidth - padding;

                // With WindowWidth 120 and padding 4 the result is 116; with width 12 and padding
                // 4 the result of 8 is not above 10, so 80 is used.
                return consoleWidth > MIN_CONSOLE_WIDTH ?
                    consoleWidth :
                    DEFAULT_CONSOLE_WIDTH;
            }
            catch
            {
                // Any exception while reading the window width also gives the default.
                return DEFAULT_CONSOLE_WIDTH;
            }
        }

        const int MIN_CONSOLE_WIDTH = 10;
        const int DEFAULT_CONSOLE_WIDTH = 80;
    }
}
