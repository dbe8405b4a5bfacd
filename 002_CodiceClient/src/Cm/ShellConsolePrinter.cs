/*
 * Runs the long-lived shell mode, in which the process reads one command line at a time and
 * executes it against the command dictionary already registered by Main. ShellArguments parses the
 * shell's own options once, and ShellRunner loops until "exit" or end of input. For each line it
 * picks a printer (the console, or a FileConsolePrinter for --shelloutputfile) and a reader (the
 * shell input, or a file for --shellinputfile). Every executed command ends with a "CommandResult"
 * line on its printer. The printer is then closed and the global redirection flags are reset
 * before the next line is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Cm.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Cm
{
    public class ShellConsolePrinter : IConsolePrinter
    {
        Encoding mEncoding;
        /// <summary>
        /// Captured when the printer is constructed, so setting a null encoding later restores the
        /// console to this value.
        /// </summary>
        readonly Encoding mInitialConsoleEncoding = Console.OutputEncoding;
        public void SetEncoding(Encoding encoding)
        {
            // GetPrinter calls this before every command, so unchanged encodings skip the
            // Console.OutputEncoding assignment.
            if (mEncoding == encoding)
                return;

            mEncoding = encoding;
            Console.OutputEncoding = mEncoding ?? mInitialConsoleEncoding;
        }

        public void Write(string msg)
        {
            Console.Write(msg);
        }

        public void WriteLine(string msg)
        {
            Console.WriteLine(msg);
        }

        public void WriteError(string msg)
        {
            Console.Error.Write(msg);
        }

        public void WriteErrorLine(string msg)
        {
            Console.Error.WriteLine(msg);
        }

        /// <summary>
        /// Nothing to flush or release; the console stays in use for the next command.
        /// </summary>
        public void Close()
        {
        }
    }

    internal class ShellArguments
    {
        public bool ShowLogo;
        public Encoding Encoding;
        public string CommunicationFile;

        public ShellArguments(string[] args)
        {
            CommandLineArguments cla = new CommandLineArguments(args, 1);
            ShowLogo = cla["--logo"] != null;
            Encoding = GetEncoding(cla);
            CommunicationFile = cla["--commfile"];
        }

        Encoding GetEncoding(CommandLineArguments args)
        {
            // --defaultencoding takes precedence over --encoding and selects Encoding.Default.
            if (args["--defaultencoding"] != null)
            {
                return Encoding.Default;
            }

            string sCodePage = args["--encoding"];

            // The --encoding value, null when the option is absent, is resolved by
            // XmlOutputSerializer.GetEncoding.
            return XmlOutputSerializer.GetEncoding(sCodePage);
        }
    }

    internal class ShellRunner
    {
        internal ShellRunner(Dictionary<string, CommandWithName> Commands)
        {
            mCommands = Commands;
        }

        internal int RunShellMode(
            System.Text.Encoding encoding,
            string tmpCommunicationFile,
            CertificateUiImpl certUiImpl,
            bool bShowCommandTime)
        {
            bool bIsExitCommand = false;

            // Saved so that each command's input and output redirection can be undone at the end
            // of the loop body.
            bool isInputRedirectedInitValue = BaseConsoleCmd.IsInputRedirected;
            bool isOutputRedirectedInitValue = BaseConsoleCmd.IsOutputRedirected;

            ReadCommentText.DisableStdinInput();

            IConsoleReader inReader = ReadersFactory.GetConsoleReaderForShellMode(encoding);

            if (encoding != null)
            {
                mLog.InfoFormat("Setting encoding for standard input: {0}", encoding.EncodingName);
            }

            // A single console printer is reused by every command that has no output file.
            IConsolePrinter outPrinter = new ShellConsolePrinter();
            var pingEventLoop = new PingEventLoop(() => string.Empty);
            // The ping loop tracks the workspace of the current directory; scd updates it.
            pingEventLoop.SetWorkspace(GetWorkspaceFromPath(CurrentDirectory.Get()));
            CodiceApp.EventTracking.EventSenderScheduler eventSenderScheduler = null;

            // Without tracking, events are disabled and the ping loop is never started; Stop in
            // the finally block still runs.
            if (!HasToStartEventTracking())
            {
                CodiceApp.EventTracking.StoreEvent.Disable();
            }
            else
            {
                eventSenderScheduler =
                    EventTracking.Configure(
                        new SimpleEventSenderRestApi(),
                        ApplicationIdentifier.CmShell,
                        CodiceApp.EventTracking.IdentifyEventPlatform.Get());

                // The shell application identifier is set on the thread-pool thread just before
                // the ping loop starts.
                PlasticThreadPool.Run(o =>
                {
                    CodiceApp.EventTracking.BuildEventModel.CurrentApplication = (short)Codice.CM.EventTracking.ShellApplicationIdentifier.Get();
                    pingEventLoop.Start();
                });
            }

            // A leftover communication file is deleted before the first command is read.
            if (tmpCommunicationFile != null && File.Exists(tmpCommunicationFile))
            {
                mLog.InfoFormat("Deleting communication file {0}", tmpCommunicationFile);
                File.Delete(tmpCommunicationFile);
            }

            try
            {
                do
                {
                    string commandLine = inReader.ReadLine();

                    // The clock starts after the line arrives, so waiting for input is not counted
                    // in the command time.
                    long mStart = Environment.TickCount;

                    mLog.DebugFormat("Executing command {0}", commandLine);

                    // End of input (null) ends the shell the same way as "exit"; both break before
                    // any output, so neither gets a CommandResult line.
                    bIsExitCommand = (commandLine == "exit" || commandLine == null);

                    if (bIsExitCommand)
                    {
                        break;
                    }

                    if (commandLine == "")
                    {
                        //no command was input, simply go to the next
                        //command
                        continue;
                    }

                    // "scd" changes the shell's working directory; a missing directory is silently
                    // ignored. Any line beginning with these letters is taken here, and a bare
                    // "scd" is ignored as well.
                    if (commandLine.StartsWith("scd")) //Set current working directory
                    {
                        string[] args = ArgumentsParser.ParseArguments(commandLine);
                        if (args.Length < 2)
                            continue;
                        string directory = args[1].Trim();

                        if (Directory.Exists(directory))
                        {
                            CurrentDirectory.Set(directory);
                            pingEventLoop.SetWorkspace(GetWorkspaceFromPath(CurrentDirectory.Get()));
                        }

                        continue;
                    }

                    string[] parsedArgs = ArgumentsParser.ParseArguments(commandLine);

                    // A line that parses to a single empty argument is skipped, again without a
                    // CommandResult line.
                    if (parsedArgs.Length == 1 && parsedArgs[0] == string.Empty)
                    {
                        continue;
                    }

                    CommandLineArguments commandArgs = new CommandLineArguments(parsedArgs, inReader);

                    // --stack is applied to the client configuration and then removed so the
                    // command never sees it.
                    if (commandArgs["--stack"] != null)
                        ClientConfig.Get().EnableStackTrace();

                    bool bShowStack = ClientConfig.Get().DumpStackTrace();

                    commandArgs.Remove("--stack");

                    string inFile = ReadInputFileArgument(commandArgs);
                    string outFile = ReadOutputFileArgument(commandArgs);

                    bool hasInputFile = !string.IsNullOrEmpty(inFile);
                    bool hasOutputFile = !string.IsNullOrEmpty(outFile);

                    // A file argument marks that side as redirected for this command only; the
                    // flags are reset at the bottom of the loop.
                    if (hasInputFile)
                        BaseConsoleCmd.IsInputRedirected = true;

                    if (hasOutputFile)
                        BaseConsoleCmd.IsOutputRedirected = true;

                    IConsolePrinter printer = GetPrinter(outFile, encoding, outPrinter);

                    IConsoleReader reader = inReader;

                    if (hasInputFile)
                    {
                        mLog.DebugFormat("Setting shell command input to {0}", inFile);
                        reader = ReadersFactory.GetFileInputReader(inFile, encoding);
                    }

                    bool bIsCommandThatRequiresClientConfigured = commandArgs.IsCommandThatRequiresClientConfigured();

                    int iRes = 1;

                    string clientConfigurationError = string.Empty;
                    // When configuration arguments cannot be applied, the error goes to this
                    // command's printer and the result stays 1.
                    if (bIsCommandThatRequiresClientConfigured &&
                        !CommandLineArguments.TryApplyClientConfigurationArguments(commandArgs, out clientConfigurationError))
                    {
                        printer.WriteErrorLine(clientConfigurationError);
                    }
                    else
                    {
                        string commandName = parsedArgs[0];
                        iRes = Execute(printer, reader, bShowStack, commandName, commandArgs, certUiImpl);
                    }

                    // Example: result 0 with the timer on prints "CommandResult 0. Time 15 ms";
                    // with the timer off it prints "CommandResult 0", and string.Format ignores
                    // the unused time argument.
                    PrintCommandResult(printer, iRes, bShowCommandTime, Environment.TickCount - mStart);

                    mLog.DebugFormat("Finished command {0} -> Time: {1} ms", commandLine, Environment.TickCount - mStart);

                    // For a FileConsolePrinter, this is when the output file is actually written;
                    // the console printer does nothing here.
                    printer.Close();

                    // Only a per-command file reader is closed here; the shell's own reader stays
                    // open until the loop ends.
                    if (hasInputFile)
                        reader.Close();

                    BaseConsoleCmd.IsInputRedirected = isInputRedirectedInitValue;
                    BaseConsoleCmd.IsOutputRedirected = isOutputRedirectedInitValue;
                } while (!bIsExitCommand);

                return 0;
            }
            finally
            {
                // Runs on exit and on any exception that escapes the loop; queued events are sent
                // only if tracking was configured.
                inReader.Close();

                pingEventLoop.Stop();
                eventSenderScheduler?.EndAndSendEvents();
            }
        }

        static void PrintCommandResult(
            IConsolePrinter printer,
            int result,
            bool shouldShowCommandTime,
            long millis)
        {
            string message = "CommandResult {0}" +
                (shouldShowCommandTime ? ". Time {1} ms" : string.Empty);

            printer.WriteLine(string.Format(
                message, result, millis));
        }

        static bool HasToStartEventTracking()
        {
            // Event tracking needs a cloud edition, a configured client and a default profile with
            // a security configuration; if any of these is missing, tracking stays off.
            if (!EditionToken.IsCloudEdition())
                return false;

            if (ConfigurationChecker.NeedConfiguration())
                return false;

            ServerProfile profile = ClientConfig.Get().GetDefaultProfile();

            if (string.IsNullOrEmpty(profile.SecurityConfig))
                return false;

            return true;
        }

        static WorkspaceInfo GetWorkspaceFromPath(string path)
        {
            return new BaseCommandsImpl().GetWorkspaceFromPath(path);
        }

        static string ReadInputFileArgument(CommandLineArguments cla)
        {
            // Each option is read and removed so the command never sees it; a missing option gives
            // null.
            string inFile = cla["--shellinputfile"];

            cla.Remove("--shellinputfile");

            return inFile;
        }

        static string ReadOutputFileArgument(CommandLineArguments cla)
        {
            string outFile = cla["--shelloutputfile"];

            cla.Remove("--shelloutputfile");

            return outFile;
        }

        static IConsolePrinter GetPrinter(string outputfile, Encoding encoding, IConsolePrinter stdOutPrinter)
        {
            // Each command with an output file gets a new FileConsolePrinter; otherwise the shared
            // console printer is switched to the shell encoding.
            if (!string.IsNullOrEmpty(outputfile))
            {
                mLog.DebugFormat("Setting out to {0}", outputfile);
                return new FileConsolePrinter(outputfile);
            }

            mLog.Debug("Setting out to default");
            stdOutPrinter.SetEncoding(encoding);
            return stdOutPrinter;
        }

        int Execute(IConsolePrinter printer, IConsoleReader reader, bool bShowStack, string commandName, CommandLineArguments cla, CertificateUiImpl certUiImpl)
        {
            // Console encoding changes made by a command are undone in the finally block before
            // the next line is read.
            ConsoleEncodingBackup encodingBackup = ConsoleEncodingBackup.BackupEncoding();

            try
            {
                // A registered name whose command object is null is reported like an unknown name,
                // with result 1.
                if (!mCommands.TryGetValue(commandName, out CommandWithName commandWithName) ||
                    commandWithName.Command == null)
                {
                    printer.WriteErrorLine(string.Format(CmLocalization.GetString(
                        CmLocalization.Name.MsgCommandnotfound), commandName));
                    return 1;
                }

                ICommand cmd = commandWithName.Command;

                // The command and the certificate UI both receive this command's printer and
                // reader, so certificate prompts use the same streams as the command's output.
                cmd.SetConsolePrinter(printer);

                cmd.SetConsoleReader(reader);
                certUiImpl.SetConsolePrinter(printer);
                certUiImpl.SetConsoleReader(reader);

                if (cla["--usage"] != null || cla["-?"] != null)
                {
                    printer.WriteLine(cmd.GetUsage(cla));
                    return 0;
                }

                if (cla["--help"] != null || cla["-h"] != null)
                {
                    printer.WriteLine(cmd.GetHelp(cla));
                    return 0;
                }

                int nRes = cmd.Execute(cla);
                // CheckInputsConsumed runs only after Execute returns; anything it throws is
                // reported like a command failure.
                reader.CheckInputsConsumed();
                return nRes;
            }
            catch (CmException e)
            {
                printer.WriteErrorLine(e.Message);
                if (bShowStack)
                {
                    printer.WriteErrorLine(e.StackTrace);
                }
                return 1;
            }
            catch (Exception e)
            {
                string errorMessage = CmLocalization.GetString(
                    CmLocalization.Name.MsgError);

                string msg = Codice.CM.Common.Localization.GetCorrectExceptionMessage(e.Message);

                // Removes each newline followed by two spaces, joining a wrapped message onto one
                // line: "a\n  b" becomes "ab".
                if (msg.Contains("\n  "))
                {
                    msg = msg.Replace("\n  ", "");
                }

                printer.WriteErrorLine(errorMessage + msg);
                if (e.InnerException != null)
                {
                    printer.WriteErrorLine(e.InnerException.Message);
                }

                if (bShowStack)
                {
                    printer.WriteErrorLine(e.StackTrace);
                }

                return 1;
            }
            finally
            {
                if (encodingBackup != null)
                    encodingBackup.RestoreEncoding();
            }
        }

        readonly Dictionary<string, CommandWithName> mCommands = null;
        static readonly ILog mLog = LogManager.GetLogger("Shell");
    }
}
