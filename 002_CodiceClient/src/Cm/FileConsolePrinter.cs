/*
 * Collects everything a command prints in an in-memory buffer and writes it to disk only when
 * Close is called, so the output file appears in one step instead of growing line by line. Error
 * output goes into the same buffer as normal output. Close writes the buffer to a uniquely named
 * temporary file in the output file's directory. It then replaces the output file with that
 * temporary file, retrying a few times, and on any failure it removes the temporary file and
 * rethrows.
 */
using System;
using System.IO;
using System.Text;
using Codice.LogWrapper;
using System.Threading;

namespace Codice.Client.Cm
{
    public class FileConsolePrinter : IConsolePrinter
    {
        public FileConsolePrinter(string outputFile)
        {
            mOutputFile = outputFile;
        }

        public void SetEncoding(Encoding encoding)
        {
            mEncoding = encoding;
        }

        public void Write(string msg)
        {
            mLog.Debug("Write: " + msg);
            mOutput.Append(msg);
        }

        public void WriteLine(string msg)
        {
            mLog.Debug("WriteLine: " + msg);
            mOutput.Append(msg + "\n");
        }

        public void WriteError(string msg)
        {
            Write(msg);
        }

        public void WriteErrorLine(string msg)
        {
            WriteLine(msg);
        }

        public void Close()
        {
            // The temporary name is computed before the try so the catch can delete exactly the
            // file that was being written.
            string tmpOutputFile = GetTmpOutputFile();

            try
            {
                WriteOutputToTmpFile(tmpOutputFile);
                MoveTmpToOutputFile(tmpOutputFile);
            }
            catch
            {
                // DeleteTmpFile swallows its own errors, so the rethrow below still reports the
                // original write or move failure.
                DeleteTmpFile(tmpOutputFile);
                throw;
            }
        }

        void DeleteTmpFile(string tmpOutputFile)
        {
            try
            {
                if (!File.Exists(tmpOutputFile))
                    return;

                File.Delete(tmpOutputFile);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("The tmp file {0} cannot be deleted. Error:{1}", tmpOutputFile, ex.Message);
            }
        }

        string GetTmpOutputFile()
        {
            // Keeping the temporary file beside the target keeps the final move within one
            // directory, and the GUID in "N" form (32 hex digits) keeps concurrent printers from
            // picking the same name.
            return Path.Combine(
                Path.GetDirectoryName(mOutputFile),
                "printer_" +
                Guid.NewGuid().ToString("N") +
                ".tmp");
        }

        void WriteOutputToTmpFile(string tmpFile)
        {
            StreamWriter writerTmpFile = null;
            try
            {
                // The file is opened in append mode, but its name is always fresh from
                // GetTmpOutputFile; with no encoding set, StreamWriter uses its own default.
                if (mEncoding == null)
                    writerTmpFile = new StreamWriter(tmpFile, true);
                else
                    writerTmpFile = new StreamWriter(tmpFile, true, mEncoding);

                writerTmpFile.Write(mOutput.ToString());
                writerTmpFile.Flush();
            }
            finally
            {
                if (writerTmpFile != null)
                {
                    writerTmpFile.Close();
                }
            }
        }

        void MoveTmpToOutputFile(string tmpFile)
        {
            // Worked example with MAX_RETRIES_TO_CREATE_RESULT = 5: failures on attempts 1 to 4
            // sleep 100, 200, 300 and 400 ms (1 s in total), and a fifth failure rethrows so that
            // Close can delete the temporary file.
            int numOfRetries = 1;

            while (numOfRetries <= MAX_RETRIES_TO_CREATE_RESULT)
            {
                try
                {
                    // The existing output is deleted first because File.Move does not overwrite an
                    // existing destination.
                    if (File.Exists(mOutputFile))
                        File.Delete(mOutputFile);
                    File.Move(tmpFile, mOutputFile);
                    break;
                }
                catch (Exception ex)
                {
                    if (numOfRetries == MAX_RETRIES_TO_CREATE_RESULT)
                        throw;

                    mLog.DebugFormat("Attempt {0} to create the output failed: {1}",numOfRetries, ex.Message);
                    Thread.Sleep(100 * numOfRetries);
                }

                numOfRetries++;
            }
        }

        StringBuilder mOutput = new StringBuilder();
        Encoding mEncoding = null;
        string mOutputFile;
        int MAX_RETRIES_TO_CREATE_RESULT = 5;

        static ILog mLog = LogManager.GetLogger("Shell");
    }
}
