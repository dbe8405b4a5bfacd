/*
 * Starts the tray application on top of Avalonia. At framework startup it parses the command line
 * and initializes configuration, localization, credential and certificate prompts, the theme,
 * help-event saving and event tracking, then creates the window handler, app menu and tray icon. A
 * later launch that finds another process with the same name forwards recognized commands through
 * a shared command file, and closes when it forwarded one or had no arguments. The running
 * instance picks those commands up through a FileSystemWatcher. Commands from the first launch,
 * the command file and opened URLs all go through TryProcessCommandAsync, which hands them to the
 * tray icon, and the Exit handler unhooks and disposes what startup created.
 */
using AppUiFramework;
using AppUiFramework.Theme;
using static AppUiFramework.Theme.TraceTimer;
using AppUiFramework.Threading;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.Encryption;
using Codice.Client.Common.EventTracking;
using static Codice.Client.Common.GuiMessage;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.CM.Client.Differences.Graphic;
using Codice.LogWrapper;
using Codice.Utils;
using CodiceApp.EventTracking;

using PlasticAvalonia.Configuration;
using PlasticAvalonia.Ui;

using PlasticGui;
using PlasticGui.CloudDrive;
using PlasticGui.Help;

using PlasticPipe.Certificates;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using VcsTray.CloudDrive;
using VcsTray.Startup;
using VcsTray.TrayApp;

namespace VcsTray
{
    public class App : Application
    {
        internal const string APPLICATION_NAME = "alvolia";

        /// <summary>
        /// Subscribed here and removed in ApplicationLifetime_Exit, so URLs opened for the whole
        /// run of the process reach HandleUrlsOpened.
        /// </summary>
        public override void Initialize()
        {
            UrlsOpened += HandleUrlsOpened;
            Name = "Vcs Tray";
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // One timer spans all of startup; child spans and Add calls record each step, and the
            // finally block disposes it and logs the collected timings.
            TraceTimer.Span startupTimer = TraceTimer.GetTimer("Startup");

            IClassicDesktopStyleApplicationLifetime desktopApplicationLifetime =
                GetDesktopApplicationLifetime(this);

            // A null lifetime, which the span name ties to the visual designer, gets only the
            // light theme and no services, tray icon or watcher.
            if (desktopApplicationLifetime == null)
            {
                using (TraceTimer.Span span = startupTimer.Create("Initialize Theme for Visual Designer"))
                {
                    AppTheme.Initialize(
                        false,
                        span);
                }

                return;
            }

            try
            {
                VcsTrayArguments vcsTrayArgs = new VcsTrayArguments(desktopApplicationLifetime.Args);

                startupTimer.AddMeasured(
                    "Avalonia Framework Initialization",
                    startupTimer.IniTime);

                InitializeFramework(
                    desktopApplicationLifetime,
                    vcsTrayArgs,
                    startupTimer);

                // The base method runs only when InitializeFramework did not throw, and it is
                // timed like the other steps.
                startupTimer.Add(
                    "Finished initialize avalonia Framework",
                    base.OnFrameworkInitializationCompleted);
            }
            catch (Exception e)
            {
                // Any startup failure is logged with its stack trace and shown in an error dialog
                // instead of propagating to the framework.
                mLog.ErrorFormat(
                    $"Error launching {APPLICATION_NAME}: {e.Message}. {e.StackTrace}");

                GuiMessage.ShowError(e.Message);
            }
            finally
            {
                startupTimer.Dispose();
                mLog.Debug(startupTimer.ToString());
            }
        }

        void InitializeFramework(
            IClassicDesktopStyleApplicationLifetime applicationLifetime,
            VcsTrayArguments args,
            TraceTimer.Span startupTimer)
        {
            // With explicit shutdown, closing windows does not end the process; it ends only
            // through an explicit Shutdown call such as the one in the who-am-i branch.
            applicationLifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            applicationLifetime.Exit += ApplicationLifetime_Exit;

            // Optional pause, taken before any other initialization, for the number of
            // milliseconds given on the command line.
            if (args.HasSleepDebug())
                Thread.Sleep(args.SleepInMilliseconds);

            // Loaded before the steps below, so they see the chosen client configuration instead
            // of the default one.
            if (!string.IsNullOrEmpty(args.ClientConf))
                ClientConfig.Init(args.ClientConf);

            startupTimer.Add(
                "Init Localization",
                () => InitLocalization.Init());

            startupTimer.Add(
                "Register ClientHandlers",
                ClientHandlers.Register);

            startupTimer.Add(
                "Init ThreadWaiter",
                () => ThreadWaiter.Initialize(new PlasticThreadWaiterBuilder()));

            startupTimer.Add(
                "Init ServicePoint",
                ServicePointConfigurator.ConfigureServicePoint);

            startupTimer.Add(
                "Init ChannelCertificateUiImpl",
                () => CertificateUi.RegisterHandler(new ChannelCertificateUiImpl()));

            // Credential and encryption-password prompts both get a function built from this
            // application that finds the foreground window when a prompt is shown.
            startupTimer.Add(
                "Init ExceptionHandling",
                () => PlasticMethodExceptionHandling.InitializeAskCredentialsUi(
                    new CredentialsUIImpl(GetForegroundWindow.BuildFunction(this))));

            startupTimer.Add(
                "Init ClientEncryptionServiceProvider",
                () => ClientEncryptionServiceProvider.SetEncryptionPasswordProvider(
                    new MissingEncryptionPasswordPromptHandler(GetForegroundWindow.BuildFunction(this))));

            GlobalConfig.Instance.DisableForApp();
            PlasticGuiConfig.InitAsDefaultInMemory();

            // Who-am-i mode prints the current user name and exits with code 0, or prints the
            // error and exits with code 1; it returns before the theme, tray icon or watcher are
            // created.
            if (args.HasToShowWhoAmI())
            {
                int result = 0;
                try
                {
                    System.Console.WriteLine(UserInfo.Get().GetCurrentUserName());
                }
                catch (Exception ex)
                {
                    result = 1;
                    System.Console.WriteLine("Cannot get current user. Error: " + ex.Message);
                }
                finally
                {
                    // Shutdown is queued on the dispatcher rather than called inline, so it runs
                    // after this initialization has returned, and the finally block queues it on
                    // both outcomes.
                    PlasticDispatcher.InvokeAsync(() => applicationLifetime.Shutdown(result));
                }
                return;
            }

            // The starting theme follows the system: it is dark only when platform settings exist
            // and report a dark variant.
            using (TraceTimer.Span span = startupTimer.Create("Initialize Theme"))
            {
                AppTheme.Initialize(
                    UseDarkTheme(PlatformSettings),
                    span);
            }

            // Keeps the theme in step with later system changes while the app runs; removed in the
            // Exit handler.
            if (PlatformSettings != null)
                PlatformSettings.ColorValuesChanged += OnSystemThemeChanged;

            startupTimer.Add(
                "Init SaveGuiHelpEvents",
                () =>
                {
                    // The events loaded from this file are handed to a saver that uses the same
                    // path; the saver is stopped on exit.
                    string helpFile = SaveGuiHelpEvents.GetPlasticFilePath();
                    mGuiHelpEvents = GuiHelpEvents.InitFromFile(helpFile);
                    mSaveGuiHelpEvents = SaveGuiHelpEvents.Init(helpFile, mGuiHelpEvents);
                });

            PlasticWebRestApi restApi = null;

            startupTimer.Add(
                "Init web rest api and event tracking",
                () =>
                {
                    restApi = new PlasticWebRestApi();

                    mEventSenderScheduler = EventTracking.Configure(
                        restApi,
                        ApplicationIdentifier.Vcstray,
                        IdentifyEventPlatform.Get());

                    // The ping loop starts only when event tracking was configured; the Exit
                    // handler tests the scheduler before stopping both, which keeps this pairing
                    // intact.
                    if (mEventSenderScheduler != null)
                        mPingEventLoop = PingEventLoop.Start();
                });

            // Assigned inside the timed lambda and used on the next statement, which relies on Add
            // running its action synchronously; restApi above depends on the same behaviour.
            WindowHandler windowHandler = null;
            startupTimer.Add("Init WindowHandler", () =>
            {
                windowHandler = new WindowHandler(restApi, applicationLifetime);
            });

            windowHandler.LaunchAppWindow(startupTimer);

            // The cloud drive configuration is read once here and passed to both the
            // running-instance check and the tray icon.
            string cloudDriveConfigPath = ConfigFileLocation.GetConfigFilePath(
                "unityclouddrive.conf");

            UnityCloudDriveConfig cloudDriveAppConfig = ParseUnityCloudDriveConfig.FromFile(
                cloudDriveConfigPath);

            // Another instance is running and this launch either forwarded its command or had no
            // arguments, so it closes without a menu, tray icon or watcher. Example: a plain
            // second launch with zero arguments closes, while one with unrecognized arguments
            // continues as a full instance.
            if (ProcessArgsInRunningInstanceIfNeeded(
                    applicationLifetime.Args, args, cloudDriveAppConfig))
            {
                PlasticDispatcher.InvokeAsync(
                    ((IWindowHandler)windowHandler).CloseApplication);
                return;
            }

            // Null when the platform exposes no native application menu; the Exit handler checks
            // for that.
            mAppMenu = AppMenu.BuildIfNeeded(Current, windowHandler);

            mAppTrayIcon = new AppTrayIcon(
                Current,
                restApi,
                windowHandler,
                windowHandler,
                args,
                applicationLifetime.Args,
                startupTimer,
                cloudDriveAppConfig,
                cloudDriveConfigPath,
                mPingEventLoop);

            if (!args.HasToSkipRegisterApp())
                RegisterApplication.InStartup();

            // The first launch's own arguments get the same handling as forwarded commands; a
            // false result, meaning no recognized command, is ignored here.
            TryProcessCommandAsync(applicationLifetime.Args, args, mAppTrayIcon);

            // The watcher is created last, after the tray icon that will handle its commands
            // exists.
            mCommandFilePath = GetCommandFilePath(args);
            CreateCommandFileWatcher(mCommandFilePath);
        }

        /// <summary>
        /// Runs when the command file changes: the quoted arguments written by another launch are
        /// parsed back into an array and processed like a fresh command line. RunGuiAction moves
        /// the work off the watcher's event thread.
        /// </summary>
        void CommandFileWatcher_Changed(object source, FileSystemEventArgs e)
        {
            GUIActionRunner.RunGuiAction(() =>
                {
                    string quotedArguments = CommandFile.ReadCommand(e.FullPath);
                    string[] argArray = ArgumentsParser.ParseArguments(quotedArguments);
                    VcsTrayArguments args = new VcsTrayArguments(argArray);

                    if (TryProcessCommandAsync(argArray, args, mAppTrayIcon))
                        return;

                    // Unrecognized commands are only logged.
                    mLog.WarnFormat("CommandFile: the command '{0}' is not valid",
                        quotedArguments);
                });
        }

        /// <summary>
        /// Undoes startup. Each step is null-checked because an early return (who-am-i, closing
        /// after forwarding) or a startup failure can leave fields unset; an exception stops the
        /// remaining steps and goes to ExceptionsHandler.
        /// </summary>
        void ApplicationLifetime_Exit(object sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            try
            {
                GetDesktopApplicationLifetime(
                    this).Exit -= ApplicationLifetime_Exit;

                if (PlatformSettings != null)
                    PlatformSettings.ColorValuesChanged -= OnSystemThemeChanged;

                if (mSaveGuiHelpEvents != null)
                    mSaveGuiHelpEvents.Stop();

                if (mEventSenderScheduler != null)
                {
                    mPingEventLoop.Stop();
                    mEventSenderScheduler.EndAndSendEvents();
                }

                if (mCommandFileWatcher != null)
                {
                    // Events are disabled and the handler detached before disposal so no late
                    // change is processed during shutdown; the command file is then deleted.
                    mCommandFileWatcher.EnableRaisingEvents = false;
                    mCommandFileWatcher.Changed -= CommandFileWatcher_Changed;
                    mCommandFileWatcher.Dispose();
                    DeleteCommandFileIfNeeded(mCommandFilePath);
                }

                if (mAppMenu != null)
                    mAppMenu.Dispose();

                if (mAppTrayIcon != null)
                    mAppTrayIcon.Dispose();

                UrlsOpened -= HandleUrlsOpened;
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        /// <summary>
        /// The URL list is treated as an argument list and goes through the same command
        /// processing; errors are logged together with the URLs and shown to the user.
        /// </summary>
        void HandleUrlsOpened(object sender, UrlOpenedEventArgs eventArgs)
        {
            try
            {
                string[] urls = eventArgs.Urls;
                VcsTrayArguments args = new VcsTrayArguments(urls);

                TryProcessCommandAsync(urls, args, mAppTrayIcon);
            }
            catch (Exception ex)
            {
                mLog.Error("Error handling cloud drive link: [" + string.Join(",", eventArgs.Urls) + "]", ex);
                GuiMessage.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Runs in a launch that found another instance. Recognized commands are written to the
        /// command file in the same order of checks as TryProcessCommandAsync, and a true result
        /// means the command was handled here.
        /// </summary>
        static bool ForwardCommands(
            string[] argArray,
            VcsTrayArguments args,
            UnityCloudDriveConfig cloudDriveConfig)
        {
            if (args.HasToStartCloudDrive())
            {
                CommandFile.WriteCommand(
                    GetCommandFilePath(args),
                    CommandFile.BuildQuotedArguments(argArray));
                return true;
            }

            if (args.HasToStartPlasticFs())
            {
                CommandFile.WriteCommand(
                    GetCommandFilePath(args),
                    CommandFile.BuildQuotedArguments(argArray));
                return true;
            }

            // Force sync writes its own command built from the organization and workspace, not the
            // raw arguments.
            if (args.HasToForceSync())
            {
                CommandFile.RunForceSyncCommandForWorkspace(
                    GetCommandFilePath(args),
                    args.Organization,
                    args.Workspace);
                return true;
            }

            if (!args.HasToOpenCloudDriveLink())
                return false;

            CloudDriveLink.Workspace workspaceToOpen =
                CloudDriveLink.GetWorkspace(args.OpenCloudDriveLink);

            // Normal open link, just open explorer
            if (workspaceToOpen == null)
            {
                OpenCloudDriveFolder.FromOpenDriveLink(cloudDriveConfig.CloudDrivePath);
                return true;
            }

            // Only the link text is written, so the running instance parses that text alone as its
            // argument list.
            CommandFile.WriteCommand(GetCommandFilePath(args), args.OpenCloudDriveLink);

            return true;
        }

        /// <summary>
        /// Dispatches one command to the tray icon and returns whether it was recognized. The
        /// checks run in a fixed order, so a launch carrying several flags handles only the first
        /// match among start cloud drive, start PlasticFs, force sync and open link.
        /// </summary>
        static bool TryProcessCommandAsync(
            string[] argArray,
            VcsTrayArguments args,
            AppTrayIcon appTrayIcon)
        {
            if (args.HasToStartCloudDrive())
            {
                appTrayIcon.StartCloudDriveIfNeededAsync(argArray, args);
                return true;
            }
            if (args.HasToStartPlasticFs())
            {
                appTrayIcon.StartPlasticFsIfNeeded(argArray);
                return true;
            }
            // Force sync and workspace links first make sure the cloud drive is started, then run
            // their own step on a Task.Run task that is not awaited, so this method returns before
            // that step finishes.
            if (args.HasToForceSync())
            {
                appTrayIcon.StartCloudDriveIfNeededAsync(argArray, args);

                _ = Task.Run(() =>
                    appTrayIcon.ForceSyncWorskspaceAsync(
                        args.Organization,
                        args.Workspace));
                return true;
            }

            if (args.HasToOpenCloudDriveLink())
            {
                CloudDriveLink.Workspace workspaceToOpen =
                    CloudDriveLink.GetWorkspace(args.OpenCloudDriveLink);

                // The cloud drive configuration is read from disk again for every link, so changes
                // made while the app runs are used.
                string cloudDriveConfigPath =
                    ConfigFileLocation.GetConfigFilePath("unityclouddrive.conf");

                UnityCloudDriveConfig cloudDriveAppConfig =
                    ParseUnityCloudDriveConfig.FromFile(cloudDriveConfigPath);

                // Normal open link, just open explorer
                if (workspaceToOpen == null)
                {
                    OpenCloudDriveFolder.FromOpenDriveLink(cloudDriveAppConfig.CloudDrivePath);
                    return true;
                }

                appTrayIcon.StartCloudDriveIfNeededAsync(argArray, args);
                _ = Task.Run(() =>
                    appTrayIcon.OpenWorkspaceFromLinkAsync(workspaceToOpen));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Watches the command file's directory, filtered to its file name, and reacts only to
        /// Changed events, so creating the file alone does not trigger a command.
        /// </summary>
        void CreateCommandFileWatcher(string commandFile)
        {
            mCommandFileWatcher = new FileSystemWatcher();
            mCommandFileWatcher.Path = Path.GetDirectoryName(commandFile) ?? string.Empty;
            mCommandFileWatcher.Filter = Path.GetFileName(commandFile);
            mCommandFileWatcher.Changed += CommandFileWatcher_Changed;
            mCommandFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A missing file is skipped and a failed delete is only logged, so the remaining exit
        /// cleanup continues.
        /// </summary>
        static void DeleteCommandFileIfNeeded(string file)
        {
            if (!File.Exists(file))
                return;

            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                ExceptionsHandler.LogException(nameof(App), e);
            }
        }

        /// <summary>
        /// Direct cast: it gives null when there is no lifetime, as in the designer branch, and
        /// throws InvalidCastException for a lifetime of another type.
        /// </summary>
        static IClassicDesktopStyleApplicationLifetime GetDesktopApplicationLifetime(
            Application application)
        {
            return (IClassicDesktopStyleApplicationLifetime)application.ApplicationLifetime;
        }

        /// <summary>
        /// A command file given on the command line overrides the default location. The watching
        /// instance and a forwarding launch resolve the path the same way, so commands reach the
        /// running instance only when both resolve the same path.
        /// </summary>
        static string GetCommandFilePath(VcsTrayArguments args)
        {
            if (args.HasCommandFile)
                return args.CommandFile;

            return CommandFile.GetCommandFilePath();
        }

        static bool UseDarkTheme(IPlatformSettings settings)
        {
            if (settings == null)
                return false;

            return settings.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;
        }

        static void OnSystemThemeChanged(object sender, PlatformColorValues e)
        {
            AppTheme.SwitchTheme(e.ThemeVariant == PlatformThemeVariant.Dark ?
                AppTheme.Name.Dark : AppTheme.Name.Light);
        }

        /// <summary>
        /// Looks for another live process with this process's name, skipping exited ones and this
        /// process's own id. Example: current id 100, same-named processes 100 and 200; 100 is
        /// skipped and 200 returns true. Enumeration errors are logged and count as not running.
        /// </summary>
        static bool IsVcsTrayAlreadyRunning()
        {
            Process current = Process.GetCurrentProcess();

            mLog.DebugFormat("Checking other {0} process [current pid:{1}]",
                current.ProcessName, current.Id);

            try
            {
                foreach (Process process in Process.GetProcessesByName(
                                                current.ProcessName))
                {
                    if (process.HasExited)
                    {
                        continue;
                    }

                    if (process.Id == current.Id)
                    {
                        continue;
                    }

                    mLog.DebugFormat("IsVcsTrayAlreadyRunning: true [pid:{0}]",
                        process.Id);
                    return true;
                }
            }
            catch (Exception e)
            {
                ExceptionsHandler.LogException(nameof(App), e);
            }

            mLog.Debug("IsVcsTrayAlreadyRunning: false");
            return false;
        }

        /// <summary>
        /// True means this launch should close: another instance is running and either the command
        /// was forwarded or there were no arguments. A non-empty, unrecognized argument list
        /// returns false, and startup continues.
        /// </summary>
        static bool ProcessArgsInRunningInstanceIfNeeded(
            string[] argArray,
            VcsTrayArguments args,
            UnityCloudDriveConfig cloudDriveConfig)
        {
            if (!IsVcsTrayAlreadyRunning())
                return false;

            if (ForwardCommands(argArray, args, cloudDriveConfig))
                return true;

            return argArray.Length == 0;
        }

        /// <summary>
        /// Created only when event tracking is configured; stopped together with
        /// mEventSenderScheduler on exit.
        /// </summary>
        PingEventLoop mPingEventLoop;
        EventSenderScheduler mEventSenderScheduler;
        AppMenu mAppMenu;
        AppTrayIcon mAppTrayIcon;
        SaveGuiHelpEvents mSaveGuiHelpEvents;
        GuiHelpEvents mGuiHelpEvents;
        /// <summary>
        /// Resolved once at startup and reused on exit to delete the command file.
        /// </summary>
        string mCommandFilePath;
        FileSystemWatcher mCommandFileWatcher;

        static readonly ILog mLog = LogManager.GetLogger(nameof(App));
    }
}
