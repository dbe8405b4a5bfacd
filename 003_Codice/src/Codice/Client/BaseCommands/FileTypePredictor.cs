/*
 * Guesses from a file's content whether it is binary, reading through a pooled 8192-byte buffer
 * that BinaryStreamDetector inspects.
 */
using System;
using System.IO;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands
{
    static class FileTypePredictor
    {
        internal static bool IsBinary(string filePath)
        {
            int timer = Environment.TickCount;

            byte[] buffer =
                FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    8192);

            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                using (FileStream sr = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return BinaryStreamDetector.IsBinary(sr, buffer);
                }
            }
            catch
            {
                // Any failure to open or read, such as a missing or locked file, counts as binary.
                return true;
            }
            finally
            {
                // The buffer goes back to the pool on every path, including the return from inside
                // using and the catch.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);

                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerIsBinaryTypePredictor,
                    timer);
            }
        }
    }
}
