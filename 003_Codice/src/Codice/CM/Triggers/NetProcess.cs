/*
 * Runs a trigger executable as a child process with redirected standard streams, writes the input
 * lines to it, waits up to a timeout, and returns the exit code together with the captured
 * standard output. Execute builds the Process, hands it to TryExecute, and closes it in every
 * case. If the process fails to start, the result is either Result.DidNotRun or a CmException,
 * depending on ShouldThrow. A timeout kills the process tree and throws. OutputAsyncReader gathers
 * the stdout lines and sets an event when the stream's null end-of-data notification arrives;
 * stderr is read and thrown away.
 */
using Codice.CM.Common;
using Codice.LogWrapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Codice.CM.Triggers
{
    internal static class NetProcess
    {
        /// <summary>
        /// ProcessRan tells a skipped start apart from a finished run; a skipped run carries
        /// ExitCode -1 and empty Output.
        /// </summary>
        public class Result
        {
            public readonly bool ProcessRan;
            public readonly int ExitCode;
            public readonly string Output;

            public static Result DidNotRun()
            {
                return new Result(false, -1, string.Empty);
            }

            public static Result Finished(int exitCode, string output)
            {
                return new Result(true, exitCode, output);
            }

            private Result(bool processRan, int exitCode, string output)
            {
                ProcessRan = processRan;
                ExitCode = exitCode;
                Output = output;
            }
        }

        internal static Result Execute(
            string executable,
            string parameters,
            TriggerInfo trigger,
            IList input,
            IDictionary environmentVariables,
            bool bFailOnMissing,
            int timeoutMilliseconds)
        {
            // process stays null if BuildProcess throws, so the finally block only closes a
            // process that was actually built.
            Process process = null;

            try
            {
                process = BuildProcess(
                    executable,
                    parameters,
                    environmentVariables);

                return TryExecute(process, input, trigger, bFailOnMissing, timeoutMilliseconds);
            }
            finally
            {
                if (process != null)
                    TryCloseProcess(process);
            }
        }

        static Process BuildProcess(
            string executable,
            string parameters,
            IDictionary environmentVariables)
        {
            // Redirection and StartInfo.EnvironmentVariables both require UseShellExecute = false;
            // the redirects are what make StandardInput and BeginOutputReadLine/BeginErrorReadLine
            // usable later.
            Process process = new Process();
            process.StartInfo.FileName = executable;
            process.StartInfo.Arguments = parameters;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // MONO_PATH is set before the caller's variables are applied, so a MONO_PATH in
            // environmentVariables overrides this empty value.
            process.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            // A bare executable name has an empty directory, so the child then keeps the parent's
            // working directory.
            string directoryName = Path.GetDirectoryName(executable);

            if (!string.IsNullOrEmpty(directoryName) &&
                System.IO.Directory.Exists(directoryName))
                process.StartInfo.WorkingDirectory = directoryName;

            // environmentVariables must not be null, and each key and value must be a string or
            // the cast throws InvalidCastException.
            foreach (DictionaryEntry entry in environmentVariables)
                process.StartInfo.EnvironmentVariables[(string)entry.Key] = (string)entry.Value;

            return process;
        }

        static Result TryExecute(
            Process process, IList input,
            TriggerInfo trigger,
            bool bFailOnMissing,
            int timeoutMilliseconds)
        {
            OutputAsyncReader outputReader = new OutputAsyncReader();

            try
            {
                // Handlers are attached before Start so no output line is missed, and they are
                // detached again in the finally block.
                process.OutputDataReceived += outputReader.OnOutputReceived;
                process.ErrorDataReceived += outputReader.OnErrorReceived;

                string output;

                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    string exceptionMessage = Localization.GetCorrectExceptionMessage(ex.Message);
                    NetProcessLogging.LogExceptionFormat(
                        ex, "Error executing trigger {0} ({1}): {2}",
                        trigger.Name, trigger.Path, exceptionMessage);

                    // A start failure that should not be thrown is logged with the full command
                    // line, then reported to the caller as a run that did not happen.
                    if (!ShouldThrow(ex, bFailOnMissing))
                    {
                        NetProcessLogging.LogTriggerExecutionSkipped(
                            process.StartInfo.FileName,
                            process.StartInfo.Arguments);
                        return Result.DidNotRun();
                    }

                    throw new CmException(
                        ERROR_TRIGGER_CM_EXCEPTION,
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        exceptionMessage);
                }

                // Asynchronous reading can only begin after Start, and it has to run before the
                // input is written so the child cannot stall on a full output pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Write errors are only logged, so a child that exits early or closes its stdin
                // does not abort the run.
                TryWriteInput(process, input);

                // Closing stdin gives the child end-of-file, so a child that reads until EOF can
                // finish.
                if (!process.HasExited)
                    TryCloseStdInput(process);

                // Kill(true) ends the whole process tree, not just the direct child, before the
                // timeout is reported as a CmException.
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    process.Kill(true);

                    mLog.ErrorFormat(
                        "Trigger timed out {0}-{1} {2} after {3} ms.",
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        timeoutMilliseconds);

                    throw new CmException(
                        ERROR_TRIGGER_CM_EXCEPTION,
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        string.Format("Timeout after {0} ms", timeoutMilliseconds));
                }

                // After a successful WaitForExit the reads are cancelled and the reader gets at
                // most one second to see end-of-output. Wait does not report whether that signal
                // arrived, so the code goes on with whatever lines were collected.
                if (process.HasExited)
                {
                    process.CancelOutputRead();
                    process.CancelErrorRead();
                    // NOTE:
                    // The following call to ensure the output is complete is arbitrary.
                    outputReader.Wait(1000);
                }
                else
                {
                    // When the process is too slow to exit
                    outputReader.Wait(timeoutMilliseconds);
                }

                // This fails only when an output callback threw while appending.
                if (!outputReader.TryBuildOutput(out output))
                {
                    throw new CmException(
                        ERROR_TRIGGER_CM_EXCEPTION,
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        "Unable to read triggered process output");
                }

                // ExitCode is readable here because the process has exited.
                return Result.Finished(process.ExitCode, output);
            }
            finally
            {
                // Detaching before Close keeps the handlers from running once the reader's event
                // is disposed and cleared.
                process.OutputDataReceived -= outputReader.OnOutputReceived;
                process.ErrorDataReceived -= outputReader.OnErrorReceived;
                outputReader.Close();
            }
        }

        /// <summary>
        /// With bFailOnMissing every start error is thrown. Otherwise only Win32Exception, which
        /// Process.Start raises for example when the executable cannot be found, is swallowed.
        /// </summary>
        static bool ShouldThrow(Exception ex, bool bFailOnMissing)
        {
            if (bFailOnMissing)
                return true;

            return !(ex is Win32Exception);
        }

        static void TryWriteInput(Process p, IList input)
        {
            try
            {
                WriteInput(p, input);
            }
            catch (Exception ex)
            {
                NetProcessLogging.LogException(
                    ex, "Error writing input to trigger process");
            }
        }

        /// <summary>
        /// Null or empty input still writes one empty line. foreach casts each element to string,
        /// so an element that is not a string throws, TryWriteInput logs it, and the remaining
        /// lines are not written.
        /// </summary>
        static void WriteInput(Process p, IList input)
        {
            if (input == null || input.Count == 0)
            {
                p.StandardInput.WriteLine();
                return;
            }

            foreach (string inputLine in input)
            {
                p.StandardInput.WriteLine(inputLine);
            }
        }

        /// <summary>
        /// Flush pushes buffered lines to the pipe before Close signals end-of-file.
        /// </summary>
        static void TryCloseStdInput(Process p)
        {
            try
            {
                p.StandardInput.Flush();
                p.StandardInput.Close();
            }
            catch (Exception ex)
            {
                NetProcessLogging.LogException(
                    ex, "Error closing standard input");
            }
        }

        static void TryCloseProcess(Process p)
        {
            try
            {
                p.Close();
            }
            catch (Exception ex)
            {
                NetProcessLogging.LogException(
                    ex, "Error closing the trigger process");
            }
        }

        /// <summary>
        /// Every log entry goes to the "Trigger" logger, with the message at error level and the
        /// stack trace only at debug level.
        /// </summary>
        static class NetProcessLogging
        {
            internal static void LogTriggerExecutionSkipped(
                string executable, string arguments)
            {
                mLog.WarnFormat(
                    "Trigger execution failed (most probably because the executable could not be " +
                    "found), but the error won't be propagated. " +
                    "Command line to manually run the process:{0}{1} {2}",
                    System.Environment.NewLine, executable, arguments ?? string.Empty);
            }

            internal static void LogExceptionFormat(
                Exception ex, string message, params object[] args)
            {
                string fullMessage = string.Format(message, args);
                LogException(ex, fullMessage);
            }

            internal static void LogException(Exception ex, string message)
            {
                mLog.ErrorFormat("{0}: {1}", message, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
        }

        // Having two independent actions (OnOutputReceived and OnErrorReceived) to register with
        // Process.OutputDataReceived and Process.ErrorDataReceived led to several race conditions
        // when completing the output StringBuilder. We need to close the read handles in Process,
        // but Process doesn't guarantee the order of reads (Notice that when the process ends, both
        // of the handles sends a final notification with a null string).
        // Using Process.Exit or Process.OutputDataRead as a signal to close the output handles was
        // also unsafe. And calling Process.CancelErrorRead/Process.CancelOutputRead also racy from
        // the caller's perspective.
        //
        // Closing the handles on Process.WaitForExit was found to be dependable after all.
        private class OutputAsyncReader
        {
            /// <summary>
            /// Runs on a Process callback thread. A null Data is the end-of-stdout notification and
            /// releases Wait; after a failure every later callback is ignored.
            /// </summary>
            internal void OnOutputReceived(
                object sender, DataReceivedEventArgs args)
            {
                if (mbFailed)
                    return;

                try
                {
                    if (args.Data == null)
                    {
                        mOutputReadEvent.Set();
                        return;
                    }

                    if (mOutputBuilder == null)
                        return;

                    mOutputBuilder.AppendLine(args.Data);
                }
                catch (Exception ex)
                {
                    // Clearing the builder and setting mbFailed makes Wait return at once and
                    // TryBuildOutput return false.
                    mbFailed = true;
                    NetProcessLogging.LogException(
                        ex, "Failed receiving output from triggered process");
                    mOutputBuilder = null;
                }
            }

            /// <summary>
            /// stderr lines are discarded; BeginErrorReadLine still keeps the error pipe drained.
            /// </summary>
            internal void OnErrorReceived(
                object sender, DataReceivedEventArgs args)
            {
            }

            /// <summary>
            /// AutoResetEvent lets a single WaitOne through per Set; a timeout or an earlier
            /// failure just returns, with no signal to the caller.
            /// </summary>
            internal void Wait(int timeout)
            {
                if (mbFailed)
                    return;

                mOutputReadEvent.WaitOne(timeout);
            }

            internal bool TryBuildOutput(out string output)
            {
                if (mbFailed)
                {
                    output = null;
                    return false;
                }

                output = mOutputBuilder.ToString();
                return true;
            }

            /// <summary>
            /// After Close the event field is null, so this must be the reader's last call.
            /// </summary>
            public void Close()
            {
                mOutputReadEvent.Close();
                mOutputReadEvent = null;
            }

            /// <summary>
            /// These fields are shared between the callback thread and the thread calling Wait and
            /// TryBuildOutput.
            /// </summary>
            bool mbFailed = false;
            StringBuilder mOutputBuilder = new StringBuilder();
            AutoResetEvent mOutputReadEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Every CmException thrown here uses this key as its first argument.
        /// </summary>
        const string ERROR_TRIGGER_CM_EXCEPTION = "ERROR_TRIGGER_EXCEPTION";

        static readonly ILog mLog = LogManager.GetLogger("Trigger");
    }
}
