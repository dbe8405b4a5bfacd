/*
 * Runs external commands given as argument arrays and returns either their exit code or a
 * ProcessResult with the captured output and error text. Overloads without a working directory
 * default to the system temp folder and pass down to one of two paths. One path calls Runner.Run
 * directly. The other starts a ThreadRunner and waits for it before reading results.
 * ExecuteCommand and ExecuteCommandWithResult log the command line and the elapsed time at debug
 * level. The retry wrapper runs the threaded variant through CommandResultParser, so any non-zero
 * exit code counts as a failure and is retried after a growing sleep.
 */
using System;
using System.IO;
using System.Threading;


namespace Codice.Utils
{
    /// <summary>
    /// Holds one run's outcome. A null output or error becomes an empty string, so callers can
    /// compare against string.Empty without null checks.
    /// </summary>
    public class ProcessResult
    {
        public ProcessResult(string output, string error, int errorcode)
        {
            Output = output != null ? output : string.Empty;
            Error = error != null ? error : string.Empty;
            ErrorCode = errorcode;
        }

        public string Output;
        public string Error;
        public int ErrorCode;
    }

    public static class CmdRunner
    {
        /// <summary>
        /// Retry limit for ExecuteCommandInThreadWithRetries: the first attempt plus up to this
        /// many retries, so six attempts at most.
        /// </summary>
        public const int MAX_RETRIES = 5;
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("CmdRunner");

        public static bool TestExecutable(string[] command)
        {
            return TestExecutable(command, Environment.CurrentDirectory);
        }

        /// <summary>
        /// Reports whether the command can be started in path. The process is killed at once if it
        /// is still running. Any exception from starting or killing it gives false. The process is
        /// closed and disposed whatever the outcome.
        /// </summary>
        public static bool TestExecutable(string[] command, string path)
        {
            var process = ProcessWithAsyncReader.GetCommonProcess(command, path);

            try
            {
                process.Start();
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch   // catches win32 exception...
            {
                return false;
            }
            finally
            {
                process.Close();
                process.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Joins the arguments for logging with a space after each one. For example,
        /// {"cm","status"} gives "cm status " with a trailing space, and null gives an empty
        /// string.
        /// </summary>
        public static string GetCommandText(string[] command)
        {
            if (command == null)
                return string.Empty;

            string result = string.Empty;

            foreach (string s in command)
            {
                result = result + s + " ";
            }

            return result;
        }

        /// <summary>
        /// Overloads without a working directory run in the system temp folder, unlike
        /// TestExecutable, which uses the current directory.
        /// </summary>
        public static int ExecuteCommand(string[] command)
        {
            return ExecuteCommand(command, Path.GetTempPath());
        }

        public static int ExecuteCommand(string[] command, string workingDirectory)
        {
            return ExecuteCommand(command, workingDirectory, false);
        }

        /// <summary>
        /// resultcode stays "unknown" when creating or running the Runner throws. The finally block
        /// still logs the elapsed milliseconds before the exception propagates.
        /// </summary>
        static int ExecuteCommand(
            string[] command,
            string workingDirectory,
            bool bNoOutput)
        {
            mLog.DebugFormat("Going to execute {0}",
                GetCommandText(command));

            string resultcode = "unknown";
            int lTimeStamp = Environment.TickCount;

            try
            {
                Runner runner = new Runner(command, workingDirectory, bNoOutput, string.Empty);
                runner.Run();
                resultcode = runner.ExitCode.ToString();
                return runner.ExitCode;
            }
            finally
            {
                mLog.DebugFormat("Executed in {0} ms (exit code:{1})",
                    Environment.TickCount - lTimeStamp,
                    resultcode);
            }
        }

        public static ProcessResult ExecuteCommandWithResult(string[] command)
        {
            return ExecuteCommandWithResult(command, Path.GetTempPath());
        }

        public static ProcessResult ExecuteCommandWithResult(string[] command, string workingDirectory)
        {
            return ExecuteCommandWithResult(command, workingDirectory, string.Empty);
        }

        public static ProcessResult ExecuteCommandWithResult(string[] command, string workingDirectory, string input)
        {
            mLog.DebugFormat("Going to execute {0}",
                GetCommandText(command));

            int lTimeStamp = Environment.TickCount;
            try
            {
                Runner runner = new Runner(command, workingDirectory, false, input);
                runner.Run();
                return new ProcessResult(runner.Output, runner.Error, runner.ExitCode);
            }
            finally
            {
                mLog.DebugFormat("Executed in {0} ms",
                    Environment.TickCount - lTimeStamp);
            }
        }

        public static ProcessResult ExecuteCommandWithFileOutputAndResult(
            string[] command, string outputFilename)
        {
            return ExecuteCommandWithFileOutputAndResult(command, Path.GetTempPath(), outputFilename);
        }

        public static int ExecuteCommandWithFileOutput(string[] command, string outputFilename)
        {
            return ExecuteCommandWithFileOutput(
                command, Path.GetTempPath(), outputFilename);
        }

        public static int ExecuteCommandWithFileOutput(
            string[] command, string workingDirectory, string outputFilename)
        {
            return ExecuteCommandWithFileOutputAndResult(
                command, workingDirectory, outputFilename).ErrorCode;
        }

        /// <summary>
        /// Unlike the other Runner paths, this one writes no debug log. The int overloads above
        /// only read ErrorCode from its result.
        /// </summary>
        public static ProcessResult ExecuteCommandWithFileOutputAndResult(
            string[] command, string workingDirectory, string outputFilename)
        {
            Runner runner = new Runner(command, workingDirectory, null, outputFilename);
            runner.Run();
            return new ProcessResult(runner.Output, runner.Error, runner.ExitCode);
        }

        public static int ExecuteCommandInThread(string[] command)
        {
            return ExecuteCommandInThread(command, Path.GetTempPath(), false);
        }

        /// <summary>
        /// Start followed by Wait blocks the caller until the ThreadRunner finishes, and ExitCode
        /// is read only after Wait returns.
        /// </summary>
        public static int ExecuteCommandInThread(
            string[] command, string workingDirectory, bool bNoOutput)
        {
            ThreadRunner tRunner = new ThreadRunner(command, workingDirectory, bNoOutput, string.Empty);
            tRunner.Start();
            tRunner.Wait();

            return tRunner.ExitCode;
        }

        /// <summary>
        /// The millisecond timeout is handed to ThreadRunner, and the result is whatever exit code
        /// it reports once Wait returns.
        /// </summary>
        public static int ExecuteCommandWithTimeout(string[] command, string path, int milisecs)
        {
            ThreadRunner tRunner = new ThreadRunner(command, path, milisecs);
            tRunner.Start();
            tRunner.Wait();
            return tRunner.ExitCode;
        }

        public static ProcessResult ExecuteCommandInThreadWithResult(string[] command)
        {
            return ExecuteCommandInThreadWithResult(command, Path.GetTempPath());
        }

        public static ProcessResult ExecuteCommandInThreadWithResult(string[] command, string workingDirectory)
        {
            return ExecuteCommandInThreadWithResult(command, workingDirectory, string.Empty);
        }

        public static ProcessResult ExecuteCommandInThreadWithResult(string[] command, string workingDirectory, string input)
        {
            ThreadRunner tRunner = new ThreadRunner(command, workingDirectory, false, input);
            tRunner.Start();
            tRunner.Wait();
            return new ProcessResult(tRunner.Output, tRunner.Error, tRunner.ExitCode);
        }

        /// <summary>
        /// The regex string goes to ThreadRunner. The exit code comes back through the ref
        /// parameter and the captured output as the return value.
        /// </summary>
        public static string ExecuteCommandInThreadWithStringResultCheckDuplicates(
            string[] command, string path, string RegexForDuplicates, ref int cmdResult)
        {
            ThreadRunner tRunner = new ThreadRunner(command, path, RegexForDuplicates);
            tRunner.Start();
            tRunner.Wait();
            cmdResult = tRunner.ExitCode;
            return tRunner.Output;
        }

        /// <summary>
        /// Runs the command in the temp folder until it exits with 0 and returns its output. Any
        /// exception, including the one CheckCommandResult throws for a non-zero code, is logged as
        /// a warning and retried after GetWaitTime(n). RetriesLeft counts retries already done, not
        /// retries remaining.
        /// </summary>
        public static string ExecuteCommandInThreadWithRetries(string[] command)
        {
            int RetriesLeft = 0;

            while (true)
            {
                try
                {
                    ProcessResult cmdResult =
                        ExecuteCommandInThreadWithResult(command);

                    CommandResultParser.CheckCommandResult(command, cmdResult);

                    return cmdResult.Output;
                }
                catch (Exception e)
                {
                    // Once RetriesLeft reaches 5, the sixth failure is rethrown with its original
                    // stack trace.
                    if (RetriesLeft >= MAX_RETRIES)
                    {
                        throw;
                    }

                    RetriesLeft++;

                    mLog.Warn(e.Message + "(TRY: " + RetriesLeft + ")" + e.StackTrace);

                    Thread.Sleep(GetWaitTime(RetriesLeft));
                }
            }
        }

        /// <summary>
        /// Cubic backoff in milliseconds, 100·n³: retries 1 to 5 wait 100, 800, 2700, 6400 and
        /// 12500 ms. A value of 0 is treated as 1.
        /// </summary>
        public static int GetWaitTime(int retries)
        {
            if (retries == 0)
                retries++;

            return 100 * (retries * retries * retries);
        }
    }
}
