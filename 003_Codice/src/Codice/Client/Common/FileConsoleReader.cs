/*
 * Supplies scripted console answers from a file, one line per ReadLine call, and opens the file
 * only when it is first needed. A line starting with the persistent key fixes the answer returned
 * for that call and every later one. CheckInputsConsumed throws if unread text remains, so a
 * script that provides more answers than were asked for fails.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.Client.Common
{
    public class FileConsoleReader : IConsoleReader
    {
        internal FileConsoleReader(string inputFile, Encoding encoding)
        {
            mInputFile = inputFile;
            mEncoding = encoding;
        }

        public void CheckInputsConsumed()
        {
            // A file that was never opened and does not exist has nothing left to consume, so the
            // check passes.
            if (mReader == null)
            {
                if (!File.Exists(mInputFile))
                    return;

                mReader = OpenStreamReader();
            }

            var data = mReader.ReadToEnd();
            if (string.IsNullOrEmpty(data))
                return;

            throw new Exception(string.Format(
                "The following input was not consumed: '{0}'.", data));
        }

        public void Close()
        {
            if (mReader == null)
                return;

            mReader.Close();
        }

        public string ReadLine()
        {
            // Once a persistent answer is set, the file is no longer read.
            if (mPersistentInput != null)
                return mPersistentInput;

            if (mReader == null)
            {
                mReader = OpenStreamReader();
            }

            var line = mReader.ReadLine();
            if (line == null)
            {
                // Running out of lines means the script supplied fewer answers than the command
                // asked for.
                throw new Exception("More inputs than the expected ones are required.");
            }

            if (!line.StartsWith(PERSISTENT_INPUT_KEY))
                return line;

            // "@PERSISTENT_INPUT=yes" gives "yes" now and for every later call.
            mPersistentInput = line.Substring(PERSISTENT_INPUT_KEY.Length);
            return mPersistentInput;
        }

        TextReader OpenStreamReader()
        {
            // With no encoding, StreamReader's default decoding is used.
            if (mEncoding == null)
            {
                return new StreamReader(mInputFile);
            }

            return new StreamReader(mInputFile, mEncoding);
        }

        string mPersistentInput = null;

        const string PERSISTENT_INPUT_KEY = "@PERSISTENT_INPUT=";

        string mInputFile;
        Encoding mEncoding;
        TextReader mReader;
    }
}
