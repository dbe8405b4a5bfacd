/*
 * Runs a command as Runner does, but on its own thread. The constructor prepares the thread, Start
 * launches Run on it, and Wait polls a FinishedLock every 100 ms until Run has finished. Output,
 * Error and ExitCode are written by that thread and are meant to be read after Wait returns. One
 * constructor adds a timeout and turns output capture off; the others add a duplicate-line pattern
 * and an output file.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Codice.LogWrapper;
using System.IO;
using System.Collections.Generic;

namespace Codice.Utils
{
    internal class ThreadRunner
    {
        internal string Output;
        internal string Error;
        internal int ExitCode;

        internal ThreadRunner(
            string[] command,
            string path,
            string RegexForDuplicates,
            string outputFileName) :
            this(command, path, RegexForDuplicates)
        {
            this.mFileOutput = outputFileName;
        }

        internal ThreadRunner(
            string[] command,
            string path,
            string RegexForDuplicates) :
            this(command, path, false, string.Empty)
        {
            this.mRegexForDuplicates = RegexForDuplicates;
        }

        internal ThreadRunner(
            string[] command,
            string path,
            int milisecs) :
            this(command, path, true, string.Empty)
        {
            // Timeout mode never captures output, so GetOutput later yields an empty string.
            mTimeout = milisecs;
            mbHasTimeout = true;
        }

        internal ThreadRunner(string[] command, string path, bool bNoOutput, string input)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            mInput = input;
            mCommand = command;
            mFinishedLock = new FinishedLock();
            mPath = path;
            mbNoOutput = bNoOutput;
            // The thread is created here but only started by Start; Run can also be called
            // directly on the caller's thread.
            mThread = new Thread(Run);
        }

        internal void Run()
        {
            ProcessWithAsyncReader oCmd = new ProcessWithAsyncReader(
                mCommand,
                mPath,
                mbNoOutput,
                mRegexForDuplicates,
                mFileOutput,
                mInput);

            try
            {
                oCmd.Start();
                ExitCode = mbHasTimeout ?
                    oCmd.WaitForExit(mTimeout) : oCmd.WaitForExit();

                // Output is read in every mode; without capture, GetOutput returns an empty string
                // rather than null.
                Output = oCmd.GetOutput();
                Error = oCmd.GetError();
            }
            catch (Exception ex)
            {
                Error = string.Format(
                    "Error executing command '{0}': {1}",
                    CmdRunner.GetCommandText(mCommand),
                    ex.Message);

                mLog.ErrorFormat("{0}{2}Exception type: {1}",
                    Error,
                    ex.GetType(),
                    Environment.NewLine);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
                ExitCode = 1;
            }
            finally
            {
                oCmd.Close();
                // The run is marked finished in finally so that Wait also returns after a failure;
                // if Start is never called, Wait keeps polling.
                mFinishedLock.SetFinished();
            }
        }

        internal void Start()
        {
            mThread.Start();
        }

        internal void Wait()
        {
            // Polling adds up to 100 ms of delay after the command ends.
            while (!mFinishedLock.IsFinished())
            {
                Thread.Sleep(100);
            }
        }

        private FinishedLock mFinishedLock;
        private Thread mThread;
        private string mFileOutput;
        private string mRegexForDuplicates;
        private string[] mCommand;
        private string mPath;
        private bool mbNoOutput;
        private bool mbHasTimeout;
        private int mTimeout;
        private string mInput;
        private static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
