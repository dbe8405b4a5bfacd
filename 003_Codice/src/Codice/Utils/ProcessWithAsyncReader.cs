/*
 * Runs an external command and collects its standard output and error. The process raises an event
 * for each output or error line. The handlers encode that line plus a newline into an in-memory
 * BlockingStream and mark end of stream when the event carries null. For each stream, a background
 * thread reads those bytes back line by line into a StringBuilder or, for output with a target
 * file, copies them in blocks to that file. Callers construct, Start, wait for exit, then call
 * GetOutput and GetError, which join the reader threads for up to ten seconds; Close releases the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

using Codice.LogWrapper;

namespace Codice.Utils
{
    internal class ProcessWithAsyncReader
    {
        /// <summary>
        /// Size in characters of the block buffer used by ReadToFile; a block shorter than this
        /// means the reader has caught up.
        /// </summary>
        private const long MAX_BUF_SIZE = 1048576;
        /// <summary>
        /// Milliseconds that GetOutput and GetError wait for a reader thread; after that they
        /// return whatever text has been collected so far.
        /// </summary>
        private const int MAX_TIME_WAITING_READERS = 10000;

        internal ProcessWithAsyncReader(
            string[] command,
            string path,
            bool bNotOutput,
            string regexForDuplicates,
            string outputFile,
            string input)
        {
            mInput = input;
            mbNoOutput = bNotOutput;
            mCommand = command;
            mProcess = GetCommonProcess(command, path);

            // Input is redirected only when it is non-empty. This is set before the early return
            // so that input is still written when output is not captured.
            mProcess.StartInfo.RedirectStandardInput = HasInput();

            // With no output wanted, output is not redirected and no reader threads are created,
            // so both thread fields stay null.
            if (mbNoOutput)
                return;

            mProcess.StartInfo.UseShellExecute = false;

            mProcess.StartInfo.RedirectStandardOutput = true;
            mProcess.StartInfo.RedirectStandardError = true;

            // The handlers and GetEncodedReader use the same encoding, so bytes written to the
            // in-memory streams decode back to the same text.
            Encoding outputEncoding = CmdRunnerEncoding.Default;
            mProcess.StartInfo.StandardOutputEncoding = outputEncoding;
            mProcess.StartInfo.StandardErrorEncoding = outputEncoding;

            mMemoryOutput = new BlockingStream();
            mMemoryError = new BlockingStream();

            mOutput = new StringBuilder();
            mError = new StringBuilder();
            mRegexForDuplicates = regexForDuplicates;

            // A duplicate-line pattern takes precedence: when one is set, output is always
            // collected in memory even if an output file was named.
            if (mRegexForDuplicates == null && outputFile != null && outputFile != string.Empty)
            {
                mOutFile = File.CreateText(outputFile);
                mOutReaderThread = new System.Threading.Thread(ReadToFile);
            }
            else
            {
                mOutReaderThread = new System.Threading.Thread(ReadOutput);
            }
            mOutReaderThread.IsBackground = true;

            mErrReaderThread = new System.Threading.Thread(ReadError);
            mErrReaderThread.IsBackground = true;

            // The handlers are attached here, but they only fire once Start calls
            // BeginOutputReadLine and BeginErrorReadLine.
            mProcess.OutputDataReceived += new DataReceivedEventHandler(ReadOutputHandler);
            mProcess.ErrorDataReceived += new DataReceivedEventHandler(ReadErrorHandler);
        }

        internal void Start()
        {
            mProcess.Start();

            if (!mbNoOutput)
            {
                // Asynchronous line reading starts only when output was redirected in the
                // constructor.
                mProcess.BeginOutputReadLine();
                mProcess.BeginErrorReadLine();
            }

            // The whole input is written and the stream is closed so the child sees end of input;
            // this happens before the reader threads start.
            if (HasInput())
            {
                StreamWriter processWriter = GetEncodedWriter(
                    mProcess.StandardInput);

                processWriter.Write(mInput);
                processWriter.Flush();
                processWriter.Close();
            }

            // Both threads are null in no-output mode, so nothing is started then.
            if (mOutReaderThread != null)
                mOutReaderThread.Start();

            if (mErrReaderThread != null)
                mErrReaderThread.Start();
        }

        internal int WaitForExit()
        {
            mProcess.WaitForExit();
            return mProcess.ExitCode;
        }

        internal int WaitForExit(int milliseconds)
        {
            mProcess.WaitForExit(milliseconds);
            return mProcess.ExitCode;
        }

        internal void Close()
        {
            mProcess.Close();
        }

        internal string GetOutput()
        {
            // Joins the reader for at most ten seconds so that text still in the stream can be
            // appended before it is read.
            if (mOutReaderThread != null && mOutReaderThread.IsAlive)
                mOutReaderThread.Join(MAX_TIME_WAITING_READERS);
            // Returns an empty string when output went to a file or was not captured at all.
            if (this.mOutFile != null || mOutput == null)
                return string.Empty;
            int len = this.mOutput.Length;
            if (len != 0)
            {
                // warn if cmd output length is too big (more than 100MB)
                if (len > 100 * 1024 * 1024)
                    mLog.InfoFormat("The '{0}' cmd output length is {1}.", string.Join(" ", mCommand), len);
                // Uses the same lock the reader takes while appending, so ToString sees each line
                // together with its newline.
                lock (mLock)
                {
                    return mOutput.ToString();
                }
            }

            // return 'null' to differentiate with an empty string
            return null;
        }

        internal string GetError()
        {
            if (mErrReaderThread != null && mErrReaderThread.IsAlive)
                mErrReaderThread.Join(MAX_TIME_WAITING_READERS);
            if (mError == null)
                return string.Empty;
            lock (mLock)
            {
                return mError.ToString();
            }
        }

        /// <summary>
        /// Builds a process for command[0] in the given working directory, with no shell and no
        /// window; MONO_PATH is set empty in the child's environment.
        /// </summary>
        internal static Process GetCommonProcess(
            string[] command,
            string path)
        {
            Process oProcess = new Process();
            oProcess.StartInfo.FileName = command[0];
            oProcess.StartInfo.WorkingDirectory = path;
            oProcess.StartInfo.Arguments = EscapeArgs(GetArguments(command));
            oProcess.StartInfo.CreateNoWindow = true;
            oProcess.StartInfo.UseShellExecute = false;
            oProcess.StartInfo.RedirectStandardInput = false;
            oProcess.StartInfo.RedirectStandardError = false;
            oProcess.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            return oProcess;
        }

        /// <summary>
        /// Appends a space after each of command[1..] without quoting, so {"tool","a","b"} gives "a
        /// b ".
        /// </summary>
        private static string GetArguments(string[] command)
        {
            string sPara = string.Empty;

            if (command.Length <= 1)
                return sPara;

            for (int i = 1; i < command.Length; i++)
                sPara = sPara + command[i] + " ";

            return sPara;
        }

        /// <summary>
        /// Outside Windows every # gets a preceding backslash, so "a#b" becomes "a\#b".
        /// </summary>
        private static string EscapeArgs(string args)
        {
            if (PlatformIdentifier.IsWindows())
                return args;

            return args.Replace("#", "\\#");
        }

        private void ReadOutputHandler(
            object proc,
            DataReceivedEventArgs outLine)
        {
            // A null Data marks end of stream for the reader; an empty line still writes its
            // newline.
            if (outLine.Data != null)
            {
                Encoding outputEncoding = CmdRunnerEncoding.Default;

                if (!string.IsNullOrEmpty(outLine.Data))
                {
                    byte[] strBytes = outputEncoding.GetBytes(outLine.Data);
                    mMemoryOutput.Write(strBytes, 0, strBytes.Length);
                }

                byte[] nlBytes = outputEncoding.GetBytes(Environment.NewLine);
                mMemoryOutput.Write(nlBytes, 0, nlBytes.Length);

                return;
            }

            mMemoryOutput.SetEndOfStream();
        }

        private void ReadErrorHandler(
            object proc,
            DataReceivedEventArgs outLine)
        {
            if (outLine.Data != null)
            {
                Encoding outputEncoding = CmdRunnerEncoding.Default;

                if (!string.IsNullOrEmpty(outLine.Data))
                {
                    byte[] strBytes = outputEncoding.GetBytes(outLine.Data);
                    mMemoryError.Write(strBytes, 0, strBytes.Length);
                }

                byte[] nlBytes = outputEncoding.GetBytes(Environment.NewLine);
                mMemoryError.Write(nlBytes, 0, nlBytes.Length);

                return;
            }

            mMemoryError.SetEndOfStream();
        }

        private void ReadOutput()
        {
            // Duplicate checking applies only to standard output, and only when a pattern was
            // given.
            Read(mOutput, mMemoryOutput, (mRegexForDuplicates != null));
        }

        private void ReadError()
        {
            Read(mError, mMemoryError, false);
        }

        /// <summary>
        /// Loops until ReadLine reports end of stream. Any exception ends the loop and is only
        /// logged, and the text gathered so far stays in the builder.
        /// </summary>
        private void Read(
            StringBuilder builder,
            BlockingStream stream,
            bool bCheckDuplicates)
        {
            StreamReader reader = GetEncodedReader(stream);
            // The list belongs to one reader thread, so duplicates are tracked per stream for the
            // whole run.
            List<string> baseSearchForDuplicates = new List<string>();

            try
            {
                while (true)
                {
                    if (!ReadLine(
                        builder, reader, bCheckDuplicates, baseSearchForDuplicates))
                        return;
                }
            }
            catch (Exception e)
            {
                mLog.Error("There was an error reading from the proc reader:" +
                    e.Message);
            }
        }

        private bool ReadLine(
            StringBuilder builder,
            StreamReader reader,
            bool bCheckDuplicates,
            List<string> baseSearchForDuplicates)
        {
            string line = reader.ReadLine();

            if (line == null)
                return false;

            if (bCheckDuplicates)
                CheckForDuplicates(line, baseSearchForDuplicates);

            lock (mLock)
            {
                builder.Append(line);
                builder.Append(Environment.NewLine);
            }

            return true;
        }

        /// <summary>
        /// Only lines that match the pattern are remembered. When a matching line has been seen
        /// before, the process is killed, any failure of Kill is ignored, and reading continues
        /// until the stream ends. The list grows with every matching line.
        /// </summary>
        private void CheckForDuplicates(string line, List<string> baseSearchForDuplicates)
        {
            if (!Regex.IsMatch(line, mRegexForDuplicates))
                return;

            if (baseSearchForDuplicates.Contains(line))
            {
                try { mProcess.Kill(); }
                catch (Exception) { }
            }

            baseSearchForDuplicates.Add(line);
        }

        private static StreamReader GetEncodedReader(BlockingStream reader)
        {
            // We have some issues when building from unix to windows
            // using not utf8.
            return new StreamReader(
                reader,
                CmdRunnerEncoding.Default);
        }

        /// <summary>
        /// Wraps the base stream of the process's input writer so that input is written in the
        /// shared encoding.
        /// </summary>
        private static StreamWriter GetEncodedWriter(StreamWriter writer)
        {
            return new StreamWriter(
                writer.BaseStream,
                CmdRunnerEncoding.Default);
        }

        /// <summary>
        /// Copies output to the file in blocks. Full blocks are written back to back; after a short
        /// block the loop sleeps 10 ms and reads again, and a read of zero characters ends it. With
        /// 2,500,000 characters and then end of stream, it writes 1048576, 1048576 and 402848
        /// characters, sleeps, reads 0 and stops. The file is closed in every case.
        /// </summary>
        private void ReadToFile()
        {
            try
            {
                StreamReader reader = GetEncodedReader(mMemoryOutput);
                char[] buffer = new char[MAX_BUF_SIZE];
                int nrOfChars = 0;
                while (true)
                {
                    do
                    {
                        nrOfChars = reader.ReadBlock(buffer, 0, buffer.Length);
                        mOutFile.Write(buffer, 0, nrOfChars);
                    } while (nrOfChars == MAX_BUF_SIZE);
                    if (nrOfChars == 0)
                        break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                mOutFile.Close();
            }
        }

        private bool HasInput()
        {
            return mInput != null && mInput != string.Empty;
        }

        /// <summary>
        /// Filled by the event handlers and drained by the reader threads; both stay null in
        /// no-output mode.
        /// </summary>
        BlockingStream mMemoryOutput = null;
        BlockingStream mMemoryError = null;

        bool mbNoOutput;

        System.Threading.Thread mOutReaderThread = null;
        System.Threading.Thread mErrReaderThread = null;

        /// <summary>
        /// Guards both StringBuilders between the reader threads and GetOutput/GetError.
        /// </summary>
        object mLock = new object();
        StringBuilder mOutput = null;
        StringBuilder mError = null;
        StreamWriter mOutFile = null;
        string mRegexForDuplicates = null;

        private string mInput;

        private string[] mCommand = null;

        private static readonly ILog mLog = LogManager.GetLogger("CmdRunner");

        private Process mProcess = null;
    }
}
