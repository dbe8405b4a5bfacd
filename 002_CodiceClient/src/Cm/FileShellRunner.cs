using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

using Codice.Client.Common;
using Codice.Client.Cm.Commands;

namespace Codice.Client.Cm
{
    internal class FileShellRunner
    {
        internal FileShellRunner(
            System.Collections.Generic.Dictionary<string, CommandWithName> Commands,
            string communicationFile)
        {
            mCommands = Commands;
            mCommunicationFile = communicationFile;
        }

        /// <summary>
        /// This serves commands written into a shared file until "exit" arrives. It returns 0 only
        /// on exit and otherwise loops forever.
        /// </summary>
        internal int Run()
        {
            // to prevent lock issues during shutdown
            BaseConsoleCmd.IsInputRedirected = true;

            // Clean communication file
            using (File.Create(mCommunicationFile)) { /* Just cleaning */ }

            while (true)
            {
                string commandExecuted = ReadCommandWithRetries(mCommunicationFile);

                long commandStartTime = Environment.TickCount;
                mLog.DebugFormat("Executing command {0}", commandExecuted);

                // An empty file means no pending command, so it polls every 50 ms. A read that
                // fails for 5 s also yields empty text.
                if (string.IsNullOrEmpty(commandExecuted))
                {
                    Thread.Sleep(50);
                    continue;
                }

                // Exit command
                if (commandExecuted == "exit")
                    return 0;

                string[] arguments = ArgumentsParser.ParseArguments(commandExecuted);

                // Whitespace-only input parses to one empty argument and is ignored. The file is
                // cleared on this path.
                if (arguments.Length == 1 && arguments[0] == string.Empty)
                {
                    CleanFileWithRetries(mCommunicationFile);
                    continue;
                }

                CommandLineArguments cla = new CommandLineArguments(arguments);

                string errorMessage = null;

                if (CommandLineArguments.TryApplyClientConfigurationArguments(
                        cla, out errorMessage))
                {
                    string commandName = arguments[0];
                    // The exit code is discarded, and the loop carries on whether the command
                    // succeeds or fails.
                    int exitCode = Execute(commandName, cla);
                }
                else
                {
                    mLog.ErrorFormat(
                        "Unable to apply client configuration arguments: {0}",
                        errorMessage);
                }

                mLog.DebugFormat("Finished command {0} -> Time: {1} ms",
                    commandExecuted, Environment.TickCount - commandStartTime);

                // The client should clean the file in order identify quickly
                // that the command has been executed and the server is available again.
                // If the client does not clean the file the server will consider that a command is executing
                // Under certain circumstances, for example when executing a custom command, it may happen
                // that the client is still running the command but the server is considering that it's free.
                // This could cause problems, for example if we are updating during a custom command.

                CleanFileWithRetries(mCommunicationFile);
            }
        }

        /// <summary>
        /// Returns 1 for an unknown name, a null command, or any exception, so one failing command
        /// cannot stop the loop.
        /// </summary>
        int Execute(string commandName, CommandLineArguments cla)
        {
            try
            {
                CommandWithName commandWithName;
                if (mCommands.TryGetValue(commandName, out commandWithName) &&
                    commandWithName.Command != null)
                {
                    return commandWithName.Command.Execute(cla);
                }

                return 1;
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error executing command {0}. {1}", commandName, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                return 1;
            }
        }

        string ReadCommandWithRetries(string file)
        {
            int startTime = Environment.TickCount;
            // Reads are retried for up to MAX_WAIT_TIME_IN_MS while the client may still hold the
            // file.
            while (Environment.TickCount - startTime < MAX_WAIT_TIME_IN_MS)
            {
                try
                {
                    return ReadCommand(file);
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat("Error reading from communication file. {0}", ex.Message);
                    Thread.Sleep(50);
                    continue;
                }
            }

            return string.Empty;
        }

        string ReadCommand(string file)
        {
            // ReadWrite sharing lets the client keep the file open while it is read here.
            using (var fileStream = new FileStream(
                       file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// If truncating keeps failing for 5 s the command stays in the file and will be run again.
        /// </summary>
        void CleanFileWithRetries(string file)
        {
            int startTime = Environment.TickCount;
            while (Environment.TickCount - startTime < MAX_WAIT_TIME_IN_MS)
            {
                try
                {
                    CleanFile(file);
                    return;
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat("Error cleaning communication file. {0}", ex.Message);
                    Thread.Sleep(50);
                    continue;
                }
            }
        }

        void CleanFile(string file)
        {
            using (var fileStream = new FileStream(
                       file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                fileStream.SetLength(0);
            }
        }

        const int MAX_WAIT_TIME_IN_MS = 5000;

        string mCommunicationFile;
        System.Collections.Generic.Dictionary<string, CommandWithName> mCommands;

        static readonly ILog mLog = LogManager.GetLogger("Shell");
    }
}
