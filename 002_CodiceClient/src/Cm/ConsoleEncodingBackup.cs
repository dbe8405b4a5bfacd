/*
 * Snapshots the console's input and output encodings so they can be put back later. BackupEncoding
 * creates an instance and captures both encodings at once. RestoreEncoding writes each one back
 * only if it was captured as non-null and differs from the console's current value.
 */
using System;
using System.Text;

namespace Codice.Client.Cm
{
    internal class ConsoleEncodingBackup
    {
        Encoding mInputEncodingBackup;
        Encoding mOutputEncodingBackup;

        internal static ConsoleEncodingBackup BackupEncoding()
        {
            ConsoleEncodingBackup result = new ConsoleEncodingBackup();
            result.SaveCurrentEncodings();
            return result;
        }

        internal void RestoreEncoding()
        {
            // When the captured encoding still equals the current one, the assignment is skipped.
            if (mInputEncodingBackup != null)
                if (Console.InputEncoding != mInputEncodingBackup)
                    Console.InputEncoding = mInputEncodingBackup;

            if (mOutputEncodingBackup != null)
                if (Console.OutputEncoding != mOutputEncodingBackup)
                    Console.OutputEncoding = mOutputEncodingBackup;
        }

        void SaveCurrentEncodings()
        {
            mInputEncodingBackup = Console.InputEncoding;
            mOutputEncodingBackup = Console.OutputEncoding;
        }
    }
}
