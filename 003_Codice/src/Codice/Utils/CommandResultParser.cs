/*
 * Turns a process outcome into an exception: exit code 0 returns quietly, and any other code,
 * negative ones included, throws an Exception carrying the output.
 */
using System;

namespace Codice.Utils
{
    public class CommandResultParser
    {
        public static void CheckCommandResult(string[] command, ProcessResult result)
        {
            string resultOutput = result.Output;

            // Error text is appended after a CRLF only when it is non-empty. For example, output
            // "x", error "y" and code 2 throw "x\r\ny errorcode 2".
            if (result.Error != string.Empty)
                resultOutput = resultOutput + "\r\n" + result.Error;

            CheckCommandResult(command, resultOutput, result.ErrorCode);
        }

        public static void CheckCommandResult(string[] command,
            string output, int result)
        {
            string msg;
            switch (result)
            {
                case 0:
                    return;
                default:
                    msg = string.Format(
                        "{0} errorcode {1}",
                        output, result.ToString());
                    throw new Exception(msg);
            }
        }
    }
}
