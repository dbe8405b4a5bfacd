/*
 * Runs a command synchronously through ProcessWithAsyncReader and exposes the exit code, output
 * and error text as fields once Run returns. The constructors chain down to the four-argument one,
 * which creates the working directory if it is missing. The other constructors add a
 * duplicate-line pattern and an output file, always with output captured and no input.
 */
using System;
using System.Diagnostics;
using Codice.LogWrapper;
using System.IO;
using System.Collections.Generic;

namespace Codice.Utils
{
    internal class Runner
    {
        internal string Output;
        internal string Error;
        internal int ExitCode;

        internal Runner(
            string[] command,
            string path,
            string RegexForDuplicates,
            string outputFileName) :
            this(command, path, RegexForDuplicates)
        {
            this.mFileOutput = outputFileName;
        }

        internal Runner(
            string[] command,
            string path,
            string RegexForDuplicates) :
            this(command, path, false, string.Empty)
        {
            this.mRegexForDuplicates = RegexForDuplicates;
        }

        internal Runner(
            string[] command,
            string path,
            bool bNoOutput,
            string input)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            mInput = input;
            mCommand = command;
            mPath = path;
            mbNoOutput = bNoOutput;
        }

        internal void Run()
        {
            // A new reader is built on each Run call from the stored settings.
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
                ExitCode = oCmd.WaitForExit();

                // In no-output mode Output is left untouched.
                if (!mbNoOutput)
                    Output = oCmd.GetOutput();

                Error = oCmd.GetError();
            }
            catch (Exception ex)
            {
                // On failure, Error holds the command text and the exception message, followed by
                // any error text the readers had collected, and ExitCode is set to 1.
                Error = string.Format(
                    "Error executing command '{0}': {1}",
                    CmdRunner.GetCommandText(mCommand),
                    ex.Message);

                string oAsyncReaderErrors = oCmd.GetError();
                if (!string.IsNullOrEmpty(oAsyncReaderErrors))
                    Error += Environment.NewLine + oAsyncReaderErrors;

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
                // The process is closed whether or not the run succeeded.
                oCmd.Close();
            }
        }

        private string mFileOutput;
        private string mRegexForDuplicates;
        private string[] mCommand;
        private string mPath;
        private bool mbNoOutput;
        private string mInput;
        private static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
