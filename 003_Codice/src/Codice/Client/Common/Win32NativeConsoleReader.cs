/*
 * Reads lines from the process's standard input through the raw Win32 handle, which is wrapped in
 * a FileStream and a StreamReader that uses the given encoding when one is supplied.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Codice.Client.Common
{
    public class Win32NativeConsoleReader : IConsoleReader
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetStdHandle(int nStdHandle);

        StreamReader mReader;
        /// <summary>
        /// The Win32 value for the standard input device.
        /// </summary>
        const Int32 STD_INPUT_HANDLE = -10;

        public Win32NativeConsoleReader (Encoding encoding)
        {
            if (encoding != null)
                Console.InputEncoding = encoding;

            // Passing false means the SafeFileHandle does not own the handle. Closing the stream
            // therefore leaves the process's standard input handle open.
            SafeFileHandle stdInSafeHandle = new SafeFileHandle(GetStdHandle(STD_INPUT_HANDLE), false);
            FileStream nativeConsoleStream = new FileStream(stdInSafeHandle, FileAccess.Read);

            mReader = BuildReader(nativeConsoleStream, encoding);
        }

        public string ReadLine()
        {
            return mReader.ReadLine();
        }

        public void CheckInputsConsumed()
        {
            /* Do nothing! */
        }

        public void Close()
        {
            // Closes the reader and its FileStream, but the standard input handle stays open
            // because it is not owned.
            mReader.Close();
        }

        StreamReader BuildReader(FileStream nativeConsoleStream, Encoding encoding)
        {
            if (encoding == null)
                return new StreamReader(nativeConsoleStream);

            return new StreamReader(nativeConsoleStream, encoding);
        }
    }
}
