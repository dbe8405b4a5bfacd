/*
 * Entry point of the command-line client. It prepares console encoding, logging, configuration,
 * certificates and localization, then fills a shared name-to-command dictionary and dispatches on
 * the first argument. That argument selects an interactive "shell" loop, a "fileshell" runner
 * (both receive the dictionary), or a single command executed once. Options that Main consumes are
 * removed from the CommandLineArguments before the command sees them. The console encoding
 * captured at the start is restored on every exit path, and any exception that escapes setup is
 * printed and turned into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Text;
using System.Threading;

using Codice;
using Codice.Client.Common.WebApi;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Autocompletion;
using Codice.Client.Cm.Commands;
using static Codice.Client.Common.Connection.AskCredentialsToUser;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.Connection;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.CM.Common.Update;
using Codice.Client.BaseCommands.Changelist;
using Codice.Utils;


namespace Codice.Client.Cm
{
    class MainClass
    {
        const string CMD_HELP = "help";
        const string CMD_SHOWCOMMANDS = "showcommands";
        const string CMD_VERSION = "version";
        const string CMD_LOCATION = "location";
        const string CMD_ID = "id";
        const string CMD_ID_WHO_AM_I = "whoami";
        const string CMD_GUID2LONGS = "guid2longs";
        const string CMD_LONGS2GUID = "longs2guid";
        const string CMD_CRYPT = "crypt";

        /// <summary>
        /// Filled once per run, first by RegisterInternalCommands and then by LoadCommands, and
        /// passed to the shell runners for lookup by name.
        /// </summary>
        static Dictionary<string, CommandWithName> Commands;

        [STAThread]
        public static int Main(string[] args)
        {
            // Taken before anything touches the console so the outer finally block can put the
            // original encoding back.
            ConsoleEncodingBackup encodingBackup = ConsoleEncodingBackup.BackupEncoding();

            try
            {
                // The language comes from the client configuration when it can be read, otherwise
                // from the current culture; only East Asian languages switch the console to UTF-8
                // without BOM.
                if (GetLanguage.IsEastAsian(
                        GetClientLanguage.ToUseFromConfigAndCulture(
                        GetLanguageFromClientConfIfAny(),
                        GetLanguage.FromCurrentCulture())))
                {
                    TrySetConsoleEncodingToUTF8(encodingBackup);
                }

                // Checked before logging or configuration are set up; "autocomplete" anywhere in
                // the arguments triggers it, and Autocomplete then drops only the first argument.
                if (args.Length != 0 && args.Contains("autocomplete"))
                    return Autocomplete(args);

                long mStart = Environment.TickCount;
                CommandLineArguments cla = new CommandLineArguments(args);

                // --sleepdebug N pauses N milliseconds; a non-numeric value makes int.Parse throw
                // into the outer catch.
                if (cla["--sleepdebug"] != null)
                {
                    Console.WriteLine("Sleeping {0} ms", cla["--sleepdebug"]);

                    Thread.Sleep(int.Parse(cla["--sleepdebug"]));
                    cla.Remove("--sleepdebug");
                }

                // Logging is configured before the later steps so their log calls go to the
                // configured output, unless --nolog was passed.
                if (!HasToDisableLog(cla))
                    ConfigureLogging();

                // Registers alternative configuration file paths and removes the option so the
                // command never receives it.
                if (cla["--config-files"] != null)
                {
                    SetUserDefinedConfigurationFilePaths(cla["--config-files"]);
                    cla.Remove("--config-files");
                }

                bool bCommandThatRequiresClientConfigured = cla.IsCommandThatRequiresClientConfigured();

                if (bCommandThatRequiresClientConfigured)
                {
                    string error = string.Empty;

                    // Configuration arguments are applied only for commands that need a configured
                    // client; a failure prints the reason and exits with 1 before any certificate
                    // or localization setup.
                    if (!CommandLineArguments.TryApplyClientConfigurationArguments(cla, out error))
                    {
                        Console.Error.WriteLine("Error: " + error);
                        return 1;
                    }
                }

                // This single certificate UI is registered for the whole process and later handed
                // to the shell runner, which points it at each command's printer and reader.
                CertificateUiImpl certUi = new CertificateUiImpl();

                ServicePointConfigurator.ConfigureServicePoint();

                PlasticPipe.Certificates.CertificateUi.RegisterHandler(certUi);

                // By default, we set the same the CLI app uses so any event sent through this layer will be associated
                // to the same ID - in special those that can be sent from the Linux cloud daemon so they all match
                CodiceApp.EventTracking.BuildEventModel.CurrentApplication =
                    (short)ApplicationIdentifier.Cm;
                CodiceApp.EventTracking.Plastic.BuildEvent.CurrentPlatform = CodiceApp.EventTracking.IdentifyEventPlatform.Get();

                // Only a CmException from initialization is reported here, without a stack trace;
                // any other exception falls through to the outer catch.
                try
                {
                    mLog.Info("STARTING CLIENT");
                    InitializeClient(bCommandThatRequiresClientConfigured);
                }
                catch (CmException e)
                {
                    PrintException(e, false);
                    return 1;
                }

                // Passing bCommandThatRequiresClientConfigured makes an unreadable stack-trace
                // setting fatal for commands that need a configured client; the result decides
                // whether PrintException shows stack traces.
                bool bHasToThrowOnError = SetStackTraceConfig(cla, bCommandThatRequiresClientConfigured);

                if (bCommandThatRequiresClientConfigured)
                    ClientHandlers.Register();

                bool bShowCommandTime = false;

                try
                {
                    // Internal commands are registered before LoadCommands adds the rest.
                    Commands = new Dictionary<string, CommandWithName>();
                    RegisterInternalCommands();
                    LoadCommands();

                    // A bare invocation or a global help switch lists only the Essential commands
                    // and exits with 0 without running anything.
                    if (args.Length == 0 ||
                        args[0] == "--help" ||
                        args[0] == "-h" ||
                        args[0] == "-?" ||
                        args[0] == "/?")
                    {
                        Console.Write(AvailableCommands.GetAvailableCommands(Commands, CommandType.Essential));
                        return 0;
                    }

                    // Stored on BaseConsoleCmd before dispatch so every command sees the
                    // redirection state; shell mode overrides these flags per command and restores
                    // them afterwards.
                    InitConsoleOutputRedirectedStatus();

                    string commandName = args[0];

                    bShowCommandTime = cla["--timer"] != null;
                    cla.Remove("--timer");

                    if (commandName == "shell")
                    {
                        // In shell mode, stderr is merged into stdout unless --enablestderr is
                        // given, so a caller reading only stdout also receives error lines.
                        if (!cla.ContainsOption("--enablestderr"))
                            Console.SetError(Console.Out);

                        cla.Remove("--enablestderr");

                        ShellArguments shellArguments = new ShellArguments(args);

                        if (shellArguments.ShowLogo)
                            Console.WriteLine("Plastic SCM shell");

                        ShellRunner shellRunner = new ShellRunner(Commands);

                        return shellRunner.RunShellMode(
                            shellArguments.Encoding,
                            shellArguments.CommunicationFile,
                            certUi,
                            bShowCommandTime);
                    }

                    if (commandName == "fileshell")
                    {
                        // fileshell always merges stderr into stdout and takes args[1]; with no
                        // second argument, that index throws into the catch below.
                        Console.SetError(Console.Out);
                        FileShellRunner fileShellRunner = new FileShellRunner(Commands, args[1]);

                        return fileShellRunner.Run();
                    }

                    if (!Commands.TryGetValue(commandName, out CommandWithName command))
                    {
                        LogError(CmLocalization.GetString(
                            CmLocalization.Name.MsgCommandnotfound), commandName);
                        return 1;
                    }

                    ICommand commandInstance = command.Command;

                    // Usage and help are answered before ClientConfig.Get is reached, and neither
                    // runs the command.
                    if (cla["--usage"] != null || cla["/?"] != null || cla["-?"] != null)
                    {
                        Console.WriteLine(commandInstance.GetUsage(cla));
                        return 0;
                    }

                    if (cla["--help"] != null || cla["-h"] != null)
                    {
                        Console.WriteLine(commandInstance.GetHelp(cla));
                        return 0;
                    }

                    // Loads the client configuration before execution so that a configuration
                    // error is reported through the catch below instead of partway through the
                    // command.
                    if (bCommandThatRequiresClientConfigured)
                        ClientConfig.Get();

                    int nRes = commandInstance.Execute(cla);
                    return nRes;
                }
                catch (Exception e)
                {
                    PrintException(e, bHasToThrowOnError);
                    return 1;
                }
                finally
                {
                    // Runs after every outcome, including the shell paths; the timer line is
                    // printed after the command's own output.
                    WorkspaceFsNodeReaderCachesCleaner.Shutdown();

                    if (bShowCommandTime)
                    {
                        Console.WriteLine("{0} ms", Environment.TickCount - mStart);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the inner catch, such as a bad --sleepdebug value,
                // a configuration read error or a rethrow from SetStackTraceConfig; only messages
                // are printed, never a stack.
                Console.Error.WriteLine("Error: " + ex.Message);

                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine(ex.InnerException.Message);
                }

                return 1;
            }
            finally
            {
                if (encodingBackup != null)
                    encodingBackup.RestoreEncoding();
            }
        }

        static void SetUserDefinedConfigurationFilePaths(string configFilePaths)
        {
            // Expects "name=path" entries separated by ';'. For "a.conf=/x/a.conf;bad", the first
            // pair is registered and "bad" splits into one part, so it is only logged as a
            // warning. A path that itself contains '=' also yields more than two parts and is
            // skipped.
            string[] configFiles = configFilePaths.Split(';', StringSplitOptions.RemoveEmptyEntries);

            foreach (string configFile in configFiles)
            {
                string[] configFileComponents = configFile.Split('=', StringSplitOptions.RemoveEmptyEntries);

                if (configFileComponents.Length != 2)
                {
                    mLog.WarnFormat("Invalid config file path definition: {0}", configFile);
                    continue;
                }

                mLog.InfoFormat("Configuration file '{0}' -> '{1}'", configFileComponents[0], configFileComponents[1]);
                ConfigFileLocation.AddUserDefinedConfigFilePath(configFileComponents[0], configFileComponents[1]);
            }
        }

        static void TrySetConsoleEncodingToUTF8(ConsoleEncodingBackup encodingBackup)
        {
            try
            {
                Console.InputEncoding = EncodingManager.UTF8WithoutBOM;
                Console.OutputEncoding = EncodingManager.UTF8WithoutBOM;
            }

            catch
            {
                // If either assignment throws, both encodings go back to the backup instead of
                // leaving the console half switched.
                encodingBackup.RestoreEncoding();
            }
        }

        static int Autocomplete(string[] args)
        {
            // Drops args[0]; Main calls this only when the array is non-empty, so the length is
            // never negative.
            string[] truncatedArgs = new string[args.Length - 1];

            Array.Copy(args, 1, truncatedArgs, 0, truncatedArgs.Length);

            return ShellAutocompletion.Handle(truncatedArgs);
        }

        /// <summary>
        /// --stack turns stack traces on in the client configuration, and the configuration's
        /// setting is returned. If the configuration cannot be read, the error is rethrown when
        /// bHasToThrowOnError is set; otherwise the result falls back to whether --stack was given.
        /// </summary>
        static bool SetStackTraceConfig(CommandLineArguments cla, bool bHasToThrowOnError)
        {
            bool bEnableStackTrace = cla["--stack"] != null;

            try
            {
                if (bEnableStackTrace)
                    ClientConfig.Get().EnableStackTrace();

                cla.Remove("--stack");

                return ClientConfig.Get().DumpStackTrace();
            }
            catch
            {
                if (bHasToThrowOnError)
                    throw;

                return bEnableStackTrace;
            }
        }

        static bool HasToDisableLog(CommandLineArguments cla)
        {
            if (cla["--nolog"] != null)
                return true;

            return false;
        }

        /// <summary>
        /// CmException messages are shown unchanged. Any other exception gets the localized generic
        /// error prefix, and if localization itself fails the raw message is used.
        /// </summary>
        static void PrintException(Exception e, bool bShowStack)
        {
            string errorMessage = e.Message;

            if (!(e is CmException))
            {
                try
                {
                    errorMessage = CmLocalization.GetString(
                        CmLocalization.Name.MsgError);

                    errorMessage += Codice.CM.Common.Localization.GetCorrectExceptionMessage(e.Message);
                }
                catch
                {
                    errorMessage = e.Message;
                }
            }

            Console.Error.WriteLine(errorMessage);

            if (bShowStack)
            {
                Console.Error.WriteLine(e.StackTrace);
            }

            LogErrorMessage(e);
        }

        static void LogErrorMessage(Exception e)
        {
            // Each logged error carries the executing assembly version; the stack trace goes to
            // debug level only.
            mLog.ErrorFormat("Unity VCS client version: {0}\n",
                Assembly.GetExecutingAssembly().GetName().Version.ToString());

            mLog.Error(e.Message);

            mLog.Debug(e.Message + e.StackTrace);
        }

        static void LoadCommands()
        {
            RegisterCommands.Register(Commands);
            // Commands run from the command line ask for credentials through the console-based UI.
            PlasticMethodExceptionHandling.InitializeAskCredentialsUi(
                new CommandLineCredentialsUI());
        }

        static void LogError(string error, params object[] param)
        {
            // Writes to standard output rather than standard error; it is used for the
            // unknown-command message.
            Console.WriteLine(string.Format(error, param));
        }

        static void RegisterInternalCommands()
        {
            // HelpCmd and ShowCommands are constructed with the Commands dictionary.
            ICommand helpCmd = new HelpCmd(Commands);

            CommandWithName helpCmdData = new CommandWithName(
                CMD_HELP, helpCmd);

            helpCmdData.RegisterCommand(ref Commands);

            ICommand showCommandsCmd = new ShowCommands(Commands);

            CommandWithName showCommandsCmdData = new CommandWithName(
                CMD_SHOWCOMMANDS, showCommandsCmd);

            showCommandsCmdData.RegisterCommand(ref Commands);

            ICommand versionCmd = new VersionCmd();
            CommandWithName versionCmdData = new CommandWithName(
                CMD_VERSION, versionCmd);

            versionCmdData.RegisterCommand(ref Commands);

            ICommand locationCmd = new LocationCmd();
            CommandWithName location = new CommandWithName(CMD_LOCATION, locationCmd);

            location.CommandType = CommandType.Automation;
            location.RegisterCommand(ref Commands);

            ICommand whoAmICmd = new WhoAmICmd();

            // This command is constructed with two names, CMD_ID and CMD_ID_WHO_AM_I.
            CommandWithName whoAmICommand = new CommandWithName(
                CMD_ID, CMD_ID_WHO_AM_I, whoAmICmd);

            whoAmICommand.CommandType = CommandType.Additional;
            whoAmICommand.RegisterCommand(ref Commands);

            ICommand guid2Longs = new Guid2LongsCmd();

            CommandWithName guid2longs = new CommandWithName(
                CMD_GUID2LONGS, guid2Longs);

            guid2longs.CommandType = CommandType.Automation;
            // Marked not visible while still being registered in the dictionary.
            guid2longs.IsVisible = false;
            guid2longs.RegisterCommand(ref Commands);

            ICommand longs2guid = new Longs2GuidCmd();

            CommandWithName longs2guidCommand = new CommandWithName(
                CMD_LONGS2GUID, longs2guid);

            longs2guidCommand.CommandType = CommandType.Automation;
            longs2guidCommand.IsVisible = false;
            longs2guidCommand.RegisterCommand(ref Commands);

            ICommand cryptCmd = new CryptCmd();

            CommandWithName cryptCommand = new CommandWithName(
                CMD_CRYPT, cryptCmd);

            cryptCommand.CommandType = CommandType.Automation;
            cryptCommand.RegisterCommand(ref Commands);
        }

        static void InitializeClient(bool bHasToThrowOnError)
        {
            // Every localization module gets the same language. If any SetLanguage call throws,
            // the shared localization is reinitialized and the error is swallowed unless
            // bHasToThrowOnError is set; the OS check below runs either way.
            try
            {
                string language = GetClientLanguage.ToUse();

                Common.ClientCommonLocalization.SetLanguage(language);

                CommonTypesLocalization.SetLanguage(language);

                Codice.CM.WorkspaceServer.WorkspaceServerLocalization.SetLanguage(language);

                BaseCommandsLocalization.SetLanguage(language);
                CmHelpLocalization.SetLanguage(language);
                CmLocalization.SetLanguage(language);
                CommonLocalization.SetLanguage(language);
            }
            catch (Exception e)
            {
                Codice.CM.Common.Localization.Init("");

                if (bHasToThrowOnError)
                    throw e;
            }

            Platform.CheckOSIsAllowed();
        }

        static void ConfigureLogging()
        {
            // The log configuration is read from the application directory, not the working
            // directory.
            string logConfigFile = ApplicationLocation.GetAppPath() + Path.DirectorySeparatorChar + "cm.log.conf";

            Configurator.Configure(logConfigFile);

            mLog.InfoFormat(string.Format("{0} version: {1}",
                AppDomain.CurrentDomain.FriendlyName,
                Assembly.GetExecutingAssembly().GetName().Version));
        }

        static void InitConsoleOutputRedirectedStatus()
        {
            var isStandardOutputRedirected = IsOutputRedirected();
            var isStandardInputRedirected = IsInputRedirected();

            BaseConsoleCmd.IsOutputRedirected = isStandardOutputRedirected;
            BaseConsoleCmd.IsInputRedirected = isStandardInputRedirected;
            mLog.DebugFormat("IsOutputRedirected: [{0}]", isStandardOutputRedirected);
            mLog.DebugFormat("IsInputRedirected: [{0}]", isStandardInputRedirected);
        }

        static bool IsOutputRedirected()
        {
            // Uses reflection to check whether this runtime's Console has the property; when it is
            // absent, redirection is assumed.
            var methodInfos = typeof(Console).GetMember("IsOutputRedirected");

            if (methodInfos == null || methodInfos.Length == 0)
                return true;

            return InternalIsOutputRedirected();
        }

        static bool IsInputRedirected()
        {
            var methodInfos = typeof(Console).GetMember("IsInputRedirected");

            if (methodInfos == null || methodInfos.Length == 0)
                return true;

            return InternalIsInputRedirected();
        }

        static string GetLanguageFromClientConfIfAny()
        {
            try
            {
                return ClientConfig.Get().GetLanguage();
            }
            catch (Common.CmClientException e)
            {
                // A configuration that exists but contains errors yields null, so the culture
                // decides the language; any other client error propagates to Main's outer catch.
                if (e.KeyMessage == "CLIENTCONF_WITH_ERRORS")
                    return null;
                throw;
            }
        }

        /// <summary>
        /// NoInlining keeps the reference to Console.IsOutputRedirected in its own method, so that
        /// reference is compiled only after the reflection check has found the property.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool InternalIsOutputRedirected()
        {
            return Console.IsOutputRedirected;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool InternalIsInputRedirected()
        {
            return Console.IsInputRedirected;
        }

        static readonly ILog mLog = LogManager.GetLogger("cm");
    }
}
