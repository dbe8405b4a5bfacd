/*
 * The entry point of the tray app. It runs startup steps under a trace span: initializing GUI
 * messages, applying a custom config folder from the arguments, migrating legacy Cloud Drive
 * config and configuring logging. It then registers process-wide exception and assembly-load
 * handlers and starts the Avalonia desktop app. The migration runs before logging is configured,
 * so its IOException is kept and logged afterwards. The finally block shuts down the application
 * lifetime and removes both handlers, whether the app exits normally or throws.
 */
using System;
using System.IO;
using System.Reflection;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.LogWrapper;
using Codice.Utils;

using AppUiFramework.Theme;
using PlasticAvalonia.Configuration;
using PlasticAvalonia.Ui;
using VcsTray.Startup;
using VcsTray.CloudDrive;

namespace VcsTray
{
    class Program
    {
        public static void Main(string[] args)
        {
            TraceTimer.Span startupSpan = TraceTimer.Create("Startup");

            startupSpan.Add("Init GuiMessage", () => GuiMessage.Initialize(new PlasticGuiMessage(null), "Unity VCS Tray"));

            // This is assigned inside the migration step's lambda and only read after the logging
            // step.
            IOException migrateConfigException = null;

            startupSpan.Add("Migrate legacy Cloud Drive config", () =>
            {
                try
                {
                    string configFolderPath = VcsTrayArguments.GetConfigFolderArgument(args);
                    if (!string.IsNullOrEmpty(configFolderPath))
                        UserConfigFolder.InitializeCustomUserConfigFolder(configFolderPath);

                    // Migrate Cloud Drive config from the legacy vctray location
                    // to alvolia location if it hasn't been migrated yet.
                    MigrateCloudDriveConfig.FromLegacyLocation();
                }
                catch (IOException ioe)
                {
                    // Save any exceptions thrown while reading or deleting the Cloud Drive
                    // configuration from the vctray location, to be able to log them
                    // after initializing the UnityVCS Tray log file writer.
                    migrateConfigException = ioe;
                }
            });

            // Logging is set up after the custom config folder is initialized, and
            // ConfigureLogging reads the same folder argument itself.
            startupSpan.Add("Init Logging", () => { ConfigureLogging(args); });

            if (migrateConfigException != null)
            {
                mLog.ErrorFormat("An error occurred while migrating" +
                    " the Cloud Drive configuration from the legacy location: {0}",
                    migrateConfigException.Message);
                mLog.DebugFormat("Stacktrace: {0}", migrateConfigException.StackTrace);
            }

            // The handlers are subscribed only after logging is configured, so anything they
            // report can reach the log.
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(HandleUnhandledException);
            AppDomain.CurrentDomain.AssemblyLoad +=
                CurrentDomain_AssemblyLoad;

            AppBuilder appBuilder = null;
            try
            {
                // On macOS, App Nap is turned off for the app's folder before the UI starts.
                if (PlatformIdentifier.IsMac())
                    MacOsAppNap.Disable(MacOsApp.GetFolderPath());

                // ShowInDock = false keeps the tray app out of the macOS Dock.
                appBuilder = AppBuilder.Configure<App>()
                    .UsePlatformDetect()
                    .LogToTrace()
                    .With(new MacOSPlatformOptions { ShowInDock = false });

                // This blocks until the desktop lifetime ends.
                appBuilder.StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                // Startup or run failures go to the same handler as unhandled exceptions, with
                // true passed where HandleUnhandledException passes IsTerminating.
                ExceptionsHandler.TrackAndHandleUnhandledException(
                    ex, 
                    true,
                    GetCloudOrganization.FromDefaultServer);
            }
            finally
            {
                ((IClassicDesktopStyleApplicationLifetime)appBuilder?.Instance?.ApplicationLifetime)?.Shutdown(0);
                // Both handlers are removed so that nothing fires into this class while the
                // process tears down.
                AppDomain.CurrentDomain.UnhandledException -= HandleUnhandledException;
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
            }
        }

        static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            ExceptionsHandler.TrackAndHandleUnhandledException(
                (Exception)args.ExceptionObject,
                args.IsTerminating,
                GetCloudOrganization.FromDefaultServer);
        }

        /// <summary>
        /// Logs each loaded assembly's path, plus its size when the file exists, but only when
        /// debug logging is on. Any error is logged at debug level and not rethrown.
        /// </summary>
        static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (mLog == null || !mLog.IsDebugEnabled())
                return;

            // Dynamic assemblies have no file on disk, so they are skipped before Location is
            // read.
            if (args.LoadedAssembly.IsDynamic)
                return;

            if (string.IsNullOrEmpty(args.LoadedAssembly.Location))
                return;

            try
            {
                string assemblyInfo = string.Format(
                    "Loaded assembly {0}", args.LoadedAssembly.Location);

                FileInfo loadedAssemblyInfo = new FileInfo(args.LoadedAssembly.Location);
                if (loadedAssemblyInfo.Exists)
                {
                    assemblyInfo += string.Format(
                        "({0})", SizeConverter.ConvertToSizeString(loadedAssemblyInfo.Length));
                }

                mLog.Debug(assemblyInfo);
            }
            catch (Exception e)
            {
                mLog.DebugFormat("Error logging the loaded assembly '{0}' {1}",
                    args.LoadedAssembly.Location, e.Message);
                mLog.DebugFormat("Stack trace: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// The --config-folder style argument is used when present, and the user config folder
        /// otherwise. The file name is built as "alvolia.log.conf".
        /// </summary>
        static void ConfigureLogging(string[] args)
        {
            try
            {
                string configFolderPath = VcsTrayArguments.GetConfigFolderArgument(args);
                if (string.IsNullOrEmpty(configFolderPath))
                    configFolderPath = UserConfigFolder.GetFolder();

                string logConfigFile = GetLogConfigFile(
                    configFolderPath,
                    string.Format("{0}.log.conf", "alvolia"),
                    VcsTrayArguments.HasToSkipLogFileCreationArgument(args));

                // A null or empty path only happens when log file creation is skipped and no
                // config exists, which leaves logging unconfigured.
                if (string.IsNullOrEmpty(logConfigFile))
                    return;

                Configurator.ConfigureAndWatch(logConfigFile);

                mLog.InfoFormat(string.Format(
                    "{0} version: {1}",
                    AppDomain.CurrentDomain.FriendlyName,
                    Assembly.GetExecutingAssembly().GetName().Version));
            }
            catch
            {
                // Something wrong occurred reading the log settings, we will
                // continue and log all the events by default.
                return;
            }
        }

        /// <summary>
        /// Looks in the application folder first, then in the config folder. When neither has the
        /// file, a default configuration is written to the config folder and its path is returned,
        /// unless skipLogFileCreation is true, in which case null is returned. For example, with no
        /// file anywhere and skipping off, the config folder path is written and returned.
        /// </summary>
        static string GetLogConfigFile(
            string configFolderPath,
            string configFileName,
            bool skipLogFileCreation)
        {
            string localConfigFilePath = Path.Combine(
                ApplicationLocation.GetAppPath(), configFileName);

            if (File.Exists(localConfigFilePath))
                return localConfigFilePath;

            string configFilePath = Path.Combine(configFolderPath, configFileName);

            if (!File.Exists(configFilePath))
            {
                if (skipLogFileCreation)
                    return null;

                WriteLogConfiguration.To(
                    configFilePath,
                    "alvolia",
                    "alvolia");
            }

            return configFilePath;
        }

        static readonly ILog mLog = LogManager.GetLogger("Program");
    }
}
