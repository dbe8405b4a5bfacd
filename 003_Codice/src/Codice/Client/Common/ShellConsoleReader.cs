/*
 * Reads console lines through the Console class, and with an explicit encoding it sets the console
 * input encoding and decodes standard input with it. Close and the consumption check do nothing,
 * because there is no script to verify.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.Client.Common
{
    public class ShellConsoleReader : IConsoleReader
    {
        public ShellConsoleReader(Encoding encoding)
        {
            mEncoding = encoding;

            // A null encoding leaves the process's console input encoding unchanged.
            if(mEncoding != null)
                Console.InputEncoding = mEncoding;
        }

        public string ReadLine()
        {
            if (mEncoding == null)
                return Console.ReadLine();

            // The stdin wrapper is created once and reused, so text it has buffered is not lost
            // between calls.
            if (mReader == null)
                mReader = new StreamReader(Console.OpenStandardInput(), mEncoding);

            return mReader.ReadLine();
        }

        public void CheckInputsConsumed()
        {
            /* Do nothing! */
        }

        public void Close()
        {
            /* Do nothing! */
        }

        Encoding mEncoding;
        TextReader mReader;
    }
}
