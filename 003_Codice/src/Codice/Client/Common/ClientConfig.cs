/*
 * Keeps the client configuration as one shared instance per process. It loads the settings from
 * the client config file and exposes them through accessors, most of which read through SafeData
 * and throw NotConfiguredClientException while no data is loaded. Get creates the shared instance
 * lazily and, under a lock on it, loads the file, registers the server and file-name comparers and
 * builds the shared buffer pool before it marks the instance initialized. The Init* methods
 * replace the shared instance directly from a file, from empty data or from given data, and two of
 * them skip the comparer and buffer pool setup. Save writes data to a resolved path and reloads
 * the instance from it, while Reset drops the instance so the next Get starts over. Forced server
 * overrides and session flags are kept only in memory and take precedence over the file values.
 */
using System.Reflection;
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.Common
{
    public class ClientConfig : IGetDefaultServer
    {
        /// <summary>
        /// Set only by InitForWebUI(ClientConfigData). It is static and Reset does not clear it.
        /// </summary>
        private static bool mbIsWebUI = false;

        public const string CLIENT_CONFIG_FILE_NAME = "client.conf";

        const string DEFAULT_WKCONFIG_DIR = ".plastic";
        const string DEFAULT_CLOUD_DRIVE_WKCONFIG_DIR = ".unityclouddrive";
        /// <summary>
        /// Fallback table of buffer size to buffer count. It is passed to FlexibleBufferPoolConfig
        /// together with the configured BufferPool_NumBuffersBeforeWait value. The entries run from
        /// 1KB=16384 down to 16MB=10, so smaller sizes get more buffers.
        /// </summary>
        const string BUFFER_POOL_NUM_BUFFERS_BEFORE_WAIT_DEFAULT =
            "1KB=16384;2KB=4096;4KB=2048;8KB=1024;16KB=512;32KB=256;64KB=128;128KB=96;256KB=48;512KB=24;1MB=20;2MB=20;4MB=20;8MB=10;16MB=10";
        const string BUFFER_POOL_WAIT_TIME_DEFAULT = "0=100";

        /// <summary>
        /// Returns the shared instance and loads it from the config file on first use. When the
        /// file is missing, the returned instance stays uninitialized, and its settings accessors
        /// throw NotConfiguredClientException.
        /// </summary>
        public static ClientConfig Get()
        {
            // The field is read once into a local, so the null check and every later use see the
            // same reference.
            ClientConfig instance = mInstance;
            if (instance == null)
            {
                instance = new ClientConfig();
                mInstance = instance;
            }

            if (instance.IsInitialized())
                return instance;

            // The flag is checked a second time inside the lock, so a thread that waited here does
            // not reload a file that another thread has just loaded.
            lock (instance)
            {
                if (instance.IsInitialized())
                    return instance;

                string configFile = ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME);

                // A missing file leaves mbInitialized false. A later Get will therefore try the
                // file again instead of staying unconfigured.
                if (!instance.InitFromFile(configFile))
                    return instance;

                // The data must be loaded before these steps, because InitBufferPool reads its
                // sizes from it. The flag is set last, so the unlocked fast path only returns a
                // fully set up instance.
                instance.InitializeClientComparers();
                instance.InitBufferPool();

                mLog.DebugFormat("Successfully initialized from path: [{0}]", configFile);

                instance.mbInitialized = true;
                return instance;
            }
        }

        /// <summary>
        /// Returns whatever is currently shared, which may be null or uninitialized. It never loads
        /// the file.
        /// </summary>
        public static ClientConfig SafeGetToEnsureSave()
        {
            return mInstance;
        }

        /// <summary>
        /// The config is not stored as the shared instance and registers no comparers or buffer
        /// pool. It only reports itself as initialized.
        /// </summary>
        public static ClientConfig CreateForTesting(ClientConfigData data)
        {
            ClientConfig config = new ClientConfig();
            config.mClientConfigData = data;

            config.mbInitialized = true;

            return config;
        }

        public static void InitForTesting(ClientConfigData data)
        {
            mInstance = new ClientConfig();
            mInstance.SetClientConfigData(data);
            mInstance.InitializeClientComparers();
            mInstance.InitBufferPool();

            mInstance.mbInitialized = true;
        }

        public static void InitForWebUI(ClientConfigData data)
        {
            mInstance = new ClientConfig();
            mInstance.SetClientConfigData(data);
            mInstance.InitializeClientComparers();
            mInstance.InitBufferPool();

            mInstance.mbInitialized = true;
            mbIsWebUI = true;
        }

        /// <summary>
        /// Unlike Get, a missing file throws here instead of leaving an uninitialized instance.
        /// </summary>
        public static void Init(string fileName)
        {
            mInstance = new ClientConfig();

            if (!mInstance.InitFromFile(fileName))
                throw new NotConfiguredClientException(fileName);

            mInstance.InitializeClientComparers();
            mInstance.InitBufferPool();

            mInstance.mbInitialized = true;
        }

        /// <summary>
        /// Settings come from a freshly constructed ClientConfigData, so accessors return its
        /// values instead of throwing.
        /// </summary>
        public static void InitFromEmpty()
        {
            mInstance = new ClientConfig();
            mInstance.SetClientConfigData(new ClientConfigData());
            mInstance.InitializeClientComparers();
            mInstance.InitBufferPool();

            mInstance.mbInitialized = true;
        }

        /// <summary>
        /// Unlike the ClientConfigData overload, this one registers no comparers, builds no buffer
        /// pool and does not set the web UI flag.
        /// </summary>
        public static void InitForWebUI(
            string server,
            string workingMode)
        {
            ClientConfigData data = new ClientConfigData();
            data.WorkspaceServer = server;
            data.WorkingMode = workingMode;

            mInstance = new ClientConfig();
            mInstance.SetClientConfigData(data);

            mInstance.mbInitialized = true;
        }

        /// <summary>
        /// Always uses the SSO working mode and stores the user as the security config. No
        /// comparers or buffer pool are set up.
        /// </summary>
        public static void InitForCloudDrive(
            string server,
            string user)
        {
            ClientConfigData data = new ClientConfigData();
            data.WorkspaceServer = server;
            data.WorkingMode = SEIDWorkingMode.SSOWorkingMode.ToString();
            data.SecurityConfig = user;

            mInstance = new ClientConfig();
            mInstance.SetClientConfigData(data);

            mInstance.mbInitialized = true;
        }

        public static void InitAndSetPathForConfigureClient(
            ClientConfigData data,
            string configFileFullPath)
        {
            mInstance = new ClientConfig();
            mInstance.SetClientConfigData(data);
            mInstance.InitializeClientComparers();
            mInstance.InitBufferPool();

            // Storing the path makes GetClientConfigFullPath and Save target this file instead of
            // resolving a location.
            mInstance.mConfigFileFullPath = configFileFullPath;

            mInstance.mbInitialized = true;

            ConfigFileLocation.AddUserDefinedConfigFilePath(
                CLIENT_CONFIG_FILE_NAME,
                configFileFullPath);
        }

        public static bool IsFIPSCompliant()
        {
            // Checking the file first makes a missing configuration return false instead of
            // reaching SafeData, which would throw.
            if (!File.Exists(
                    ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME)))
                return false;

            return Get().SafeData.FIPSCompliant;
        }

        public bool IsInitialized()
        {
            return mbInitialized;
        }

        public static bool IsWebUI()
        {
            return mbIsWebUI;
        }

        public string GetDefaultServer()
        {
            return GetWorkspaceServer();
        }

        internal void SetCurrentWorkspace(string currentWorkspace)
        {
            SafeData.CurrentWorkspace = currentWorkspace;
        }

        /// <summary>
        /// Uses the workspace server from the loaded data and ignores any forced server set through
        /// SetForcedWorkspaceServer.
        /// </summary>
        public ServerProfile GetDefaultProfile()
        {
            var profile = new ServerProfile(
                SafeData.WorkspaceServer,
                SEIDWorkingModeConverter.GetEnumWorkingMode(SafeData.WorkingMode),
                SafeData.SecurityConfig);

            return profile;
        }

        /// <summary>
        /// Keeps the working mode and security config of the default profile and swaps in only the
        /// given server.
        /// </summary>
        public ServerProfile CreateDefaultProfileForServer(string server)
        {
            var profile = new ServerProfile(
                server,
                SEIDWorkingModeConverter.GetEnumWorkingMode(SafeData.WorkingMode),
                SafeData.SecurityConfig);

            return profile;
        }

        /// <summary>
        /// Changes the loaded data object in memory only. Nothing reaches disk until Save is
        /// called.
        /// </summary>
        public void SetAuthData(string workingMode, string securityConfig)
        {
            ClientConfigData data = GetClientConfigData();

            data.WorkingMode = workingMode;
            data.SecurityConfig = securityConfig;
            SetClientConfigData(data);
        }

        /// <summary>
        /// Stops the stats of the old instance's buffer pool and drops the instance, so the next
        /// Get builds a new one from the file.
        /// </summary>
        public static void Reset()
        {
            if (mInstance != null)
            {
                if (mInstance.mClientBufferPoolStats != null)
                    mInstance.mClientBufferPoolStats.Stop();

                mInstance = null;
            }

            // Runs even when no instance exists.
            UserInfo.Reset();
        }

        public string GetWorkspaceServer()
        {
            // A null or empty override falls back to the file value.
            if (!string.IsNullOrEmpty(mForcedWorkspaceServer))
                return mForcedWorkspaceServer;

            return SafeData.WorkspaceServer;
        }

        public string GetCacheServer()
        {
            if (!string.IsNullOrEmpty(mForcedCacheServer))
                return mForcedCacheServer;

            return SafeData.CacheServer;
        }

        public bool IsCacheServerDisabled()
        {
            // This flag lives only in memory, and the class has no member that clears it.
            return mbCacheServerDisabled;
        }

        public void DisableCacheServer()
        {
            mbCacheServerDisabled = true;
        }

        public void SetForcedWorkspaceServer(string wks)
        {
            mForcedWorkspaceServer = wks;
        }

        public void SetForcedCacheServer(string cacheserver)
        {
            mForcedCacheServer = cacheserver;
        }

        /// <summary>
        /// Returns an empty string instead of throwing when nothing is loaded, so it can be called
        /// before the client is configured.
        /// </summary>
        public string GetLanguage()
        {
            if (mClientConfigData == null)
                return string.Empty;

            return mClientConfigData.Language;
        }

        public bool IsForceLanguage()
        {
            if (mClientConfigData == null)
                return false;

            return mClientConfigData.IsForceLanguage();
        }

        /// <summary>
        /// Session-only switch. DumpStackTrace checks it before the configured value.
        /// </summary>
        public void EnableStackTrace()
        {
            mbStackTraceSetForSession = true;
        }

        public void DisableSymlinksForPlasticFs()
        {
            SafeData.SetSymlinkSupportOnWindows(false);
        }

        public void EnableNewWorkspaceTreeFormat()
        {
            SafeData.EnableNewWorkspaceTreeFormat = "true";
        }

        public bool ShowPerformanceWarnings()
        {
            if (SafeData == null)
                return true;

            return SafeData.GetShowPerformanceWarnings();
        }

        public bool MergeWithPendingChanges()
        {
            if (SafeData == null)
                return false;

            return SafeData.GetMergeWithPendingChanges();
        }

        public void SetMergeWithPendingChanges(bool bMergeWithPendingChanges)
        {
            if (SafeData == null)
                return;

            SafeData.SetMergeWithPendingChanges(bMergeWithPendingChanges);
        }

        public bool DumpStackTrace()
        {
            if (mbStackTraceSetForSession)
                return true;

            if (SafeData == null)
                return false;

            return SafeData.GetDumpStackTrace();
        }

        public bool GetCaseSensitiveFsOnMac()
        {
            if (SafeData == null)
                return false;

            return SafeData.GetCaseSensitiveFsOnMac();
        }

        /// <summary>
        /// This and the plain accessors below go through SafeData, so they throw
        /// NotConfiguredClientException when no data is loaded.
        /// </summary>
        public bool SetFilesAsReadOnly()
        {
            return SafeData.GetKeepFilesAsReadOnly();
        }

        public bool SetRevisionFileDate()
        {
            return SafeData.GetKeepRevisionFileDate();
        }

        public bool SupportSmbWorkspaces()
        {
            return SafeData.GetSupportSmbWorkspaces();
        }

        public EolConversion GetAutoEolConversion()
        {
            return SafeData.GetAutoEolConversion();
        }

        public bool EnableLz4InPlasticProto()
        {
            return SafeData.EnableLz4InPlasticProto();
        }

        public bool EnableCheckSslCertificateRevocationList()
        {
            return SafeData.EnableCheckSslCertificateRevocationList();
        }

        public bool EnableLeaveConnectionsOpen()
        {
            return SafeData.EnableLeaveConnectionsOpen();
        }

        public bool IsCloudProfilesEnabled()
        {
            return SafeData.IsCloudProfilesEnabled();
        }

        public bool PerformAddPlusCi()
        {
            return SafeData.GetPerformAddPlusCi();
        }

        public bool CheckFileContentForChanged()
        {
            return SafeData.GetCheckFileContentForChanged();
        }

        public bool CheckRevisionMetadataSize()
        {
            return SafeData.GetCheckRevisionMetadataSize();
        }

        public ExtensionConfig[] GetExtensions()
        {
            return SafeData.Extensions;
        }

        public SEIDWorkingMode GetSEIDWorkingMode()
        {
            return SEIDWorkingModeConverter.GetEnumWorkingMode(SafeData.WorkingMode);
        }

        public string GetSecurityConfig()
        {
            return SafeData.SecurityConfig;
        }

        public string GetCurrentWorkspace()
        {
            return SafeData.CurrentWorkspace;
        }

        /// <summary>
        /// Uses the calling assembly, so the result is the directory of the caller's assembly, not
        /// of this one.
        /// </summary>
        public static string GetAssemblyPath()
        {
            return AssemblyLocation.GetAssemblyDirectory(Assembly.GetCallingAssembly());
        }

        public static bool IsConfigured()
        {
            return File.Exists(ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME));
        }

        public static bool IsValid()
        {
            // The && stops early, so ClientConfigData.IsValid is only reached when the config file
            // exists.
            return IsConfigured() && ClientConfigData.IsValid(
                ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME));
        }

        public static bool HasAuthInfoConfigured()
        {
            if (!IsConfigured())
                return false;

            ClientConfig conf = ClientConfig.Get();

            // Both values must be non-empty. A forced workspace server satisfies the server check
            // even if the file has none.
            return !string.IsNullOrEmpty(conf.GetSecurityConfig()) &&
                   !string.IsNullOrEmpty(conf.GetWorkspaceServer());
        }

        public ClientConfigData GetClientConfigData() { return SafeData; }

        public string GetClientConfigFullPath() { return mConfigFileFullPath; }

        /// <summary>
        /// Throws when no merge tools are configured. Returns null when no tool matches or the
        /// match is not a MergeToolData.
        /// </summary>
        public MergeToolData GetMergeTools(EnumRevisionType type, string fileName)
        {
            if (SafeData.MergeTools == null)
            {
                throw new CmClientException("NO_MERGETOOL_DEFINED");
            }

            ToolData[] tools = SafeData.MergeTools;
            return GetTool(tools, type, fileName) as MergeToolData;
        }

        public DiffToolData GetDiffTools(EnumRevisionType type, string path)
        {
            if (SafeData.DiffTools == null)
            {
                throw new CmClientException("NO_DIFFTOOL_DEFINED");
            }

            DiffToolData diffToolData;
            ToolData[] tools = SafeData.DiffTools;
            diffToolData = GetTool(tools, type, path) as DiffToolData;
            if (diffToolData != null)
                return diffToolData;

            // Outside Windows, an unmatched path gets the built-in image diff tool. On Windows,
            // null is returned.
            if (!PlatformIdentifier.IsWindows())
                return ImageDiffToolConfig.GetBuiltInTool();

            return null;
        }

        /// <summary>
        /// Returns the first tool, in array order, whose type fits and whose extensions match the
        /// file name. Returns null when none matches.
        /// </summary>
        private ToolData GetTool(ToolData[] tools, EnumRevisionType type, string path)
        {
            // Only the file name is matched, so a path like "src/a.png" is tested as "a.png". A
            // null or empty path is passed through unchanged.
            string fileName = string.IsNullOrEmpty(path) ? path : Path.GetFileName(path);

            foreach (ToolData toolData in tools)
            {
                // A FileType of 0 acts as a wildcard. A tool with type 0 is checked for every
                // revision type, while any other type must equal the requested one.
                if ((toolData.FileType != type) && (toolData.FileType != 0))
                {
                    continue;
                }

                if (ToolExtensionMatcher.IsMatch(fileName, toolData.FileExtensions))
                {
                    return toolData;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the data, then reloads this instance from the written file so the in-memory
        /// settings, comparers and buffer pool match the disk.
        /// </summary>
        public void Save(ClientConfigData data)
        {
            // Resolving the path may call Get, which can load the configuration as a side effect.
            string validPath = GetValidClientConfigFileToSave();

            ClientConfigData.Save(validPath, data);

            // The old stats are stopped before InitBufferPool starts new ones for the rebuilt
            // pool.
            if (mClientBufferPoolStats != null)
                mClientBufferPoolStats.Stop();

            UserInfo.Reset();

            lock (this)
            {
                bool bResult = InitFromFile(validPath);
                // If the file is not found, the previous data and initialized state are kept.
                if (!bResult)
                    return;

                InitializeClientComparers();
                InitBufferPool();
                mbInitialized = true;
            }
        }

        public TriggerVariable[] GetTriggerVariables()
        {
            return SafeData.TriggerVariables;
        }

        /// <summary>
        /// Returns the built-in default folder name when nothing is loaded, instead of throwing.
        /// </summary>
        public string GetWkConfigDir()
        {
            if (mClientConfigData == null)
                return DEFAULT_WKCONFIG_DIR;

            return mClientConfigData.WkConfigDir;
        }

        public string GetCloudDriveWkConfigDir()
        {
            if (mClientConfigData == null)
                return DEFAULT_CLOUD_DRIVE_WKCONFIG_DIR;

            return mClientConfigData.CloudDriveWkConfigDir;
        }

        public short GetDownloadPoolSize()
        {
            // Values below 1, such as 0 or negatives, are raised to 1.
            if (SafeData.DownloadPoolSize < 1)
                return 1;

            return SafeData.DownloadPoolSize;
        }

        public long GetCheckinQueuesSize()
        {
            // Converts the configured megabytes to bytes, so 10 gives 10485760.
            return SafeData.CheckinQueuesSize * 1024 * 1024;
        }

        public int GetUploadCompressionSize()
        {
            int value = SafeData.UploadCompressionSize;
            // Only 1 to 10 is accepted. For example, 0 or 11 gives 1, and 5 stays 5.
            if (value < 1 || value > 10)
                return 1;
            return value;
        }

        public int GetSocketConnectTimeoutMillisec()
        {
            return SafeData.SocketConnectTimeoutMillisec;
        }

        public UserAction GetPendingChangesOnSwitchAction()
        {
            return SafeData.GetPendingChangesOnSwitchAction();
        }

        public bool IsWatcherEnabled()
        {
            return SafeData.IsWatcherEnabled();
        }

        public int GetUploadReadPoolSize()
        {
            // Values of 1 or less become 1.
            return SafeData.UploadReadPoolSize > 1 ? SafeData.UploadReadPoolSize : 1;
        }

        public int GetUploadDataThreadCount()
        {
            return SafeData.Upload_SendDataThreadCount > 1 ? SafeData.Upload_SendDataThreadCount : 1;
        }

        public bool IgnoreFsProt()
        {
            return SafeData.GetIgnoreFsProt();
        }

        public bool IsDynamicBranchExplorerLayoutEnabled()
        {
            return SafeData.IsDynamicBranchExplorerLayoutEnabled();
        }

        public bool IsNewWorkspaceTreeFormatEnabled()
        {
            return SafeData.IsNewWorkspaceTreeFormatEnabled();
        }

        public int GetWorkspaceTreeVersionForNewWorkspaces()
        {
            return SafeData.WorkspaceTreeVersionForNewWorkspaces;
        }

        public int GetWorkspaceTreeVersionForExistingWorkspaces()
        {
            return SafeData.WorkspaceTreeVersionForExistingWorkspaces;
        }

        public bool IsSymlinkSupportEnabledOnWindows()
        {
            return SafeData.IsSymlinkSupportEnabledOnWindows();
        }

        public string GetAlternativeCloudServer()
        {
            if (mClientConfigData == null)
                return null;

            return mClientConfigData.AlternativeCloudServer;
        }

        public bool IsPurgeEnabled()
        {
            return SafeData.IsPurgeEnabled();
        }

        internal int GetWatcherMaxAllowedEventsPerSecond()
        {
            return SafeData.WatcherMaxAllowedEventsPerSecond;
        }

        /// <summary>
        /// Set only after the data is loaded, and in the file-based paths only after the comparers
        /// and buffer pool are set up.
        /// </summary>
        bool mbInitialized = false;
        bool mbCacheServerDisabled = false;
        bool mbStackTraceSetForSession = false;

        /// <summary>
        /// The shared instance returned by Get and replaced by every Init* method. Reset sets it to
        /// null.
        /// </summary>
        static ClientConfig mInstance = null;
        static readonly ILog mLog = LogManager.GetLogger("ClientConfig");
        static bool mbUseCloudDriveWorkingDir = false;

        /// <summary>
        /// Stays null until data is loaded. While it is null, SafeData throws.
        /// </summary>
        ClientConfigData mClientConfigData = null;
        string mForcedWorkspaceServer = null;
        string mForcedCacheServer = null;
        string mConfigFileFullPath = null;
        /// <summary>
        /// Stopped by Reset and Save before a new pool is built.
        /// </summary>
        ClientBufferPoolStats mClientBufferPoolStats = null;

        /// <summary>
        /// The constructor is private, so instances only come from the static members.
        /// </summary>
        ClientConfig()
        {
        }

        void InitializeClientComparers()
        {
            // Registers this instance with ServerLocator as the default server provider, through
            // IGetDefaultServer, together with the server comparer.
            ServerLocator.Get().Init(new CmServerComparer(), this);
            FSComparer.Get().Init(new NameComparer());
        }

        /// <summary>
        /// Builds a pool from the sizes in the loaded data and installs it as the shared
        /// FlexibleBufferPool.
        /// </summary>
        void InitBufferPool()
        {
            ClientConfigData data = GetClientConfigData();

            // A zero minimum means 1024 bytes, otherwise KB × 1024, so 4 gives 4096. A zero
            // maximum means 16777216 bytes, otherwise MB × 1048576, so 8 gives 8388608.
            FlexibleBufferPool bufferPool = FlexibleBufferPool.BuildPool(
                (data.BufferPool_MinBufferSizeInKB == 0) ? 1024 :
                    data.BufferPool_MinBufferSizeInKB * 1024,
                (data.BufferPool_MaxBufferSizeInMB == 0) ? 16777216 :
                    data.BufferPool_MaxBufferSizeInMB * 1048576,
                FlexibleBufferPoolConfig.GetNumBuffersBeforeWaitBySize(
                    data.BufferPool_NumBuffersBeforeWait,
                    BUFFER_POOL_NUM_BUFFERS_BEFORE_WAIT_DEFAULT),
                FlexibleBufferPoolConfig.GetWaitTimesBySize(
                    data.BufferPool_WaitTime,
                    BUFFER_POOL_WAIT_TIME_DEFAULT));

            FlexibleBufferPool.InitShared(bufferPool);

            // Starts the periodic stats with the configured frequency for the new pool.
            mClientBufferPoolStats = ClientBufferPoolStats.Start(
                data.BufferPool_StatsFrequencyInMinutes,
                bufferPool);
        }

        /// <summary>
        /// Returns false only when the file does not exist. The data and the path are set only on
        /// success.
        /// </summary>
        bool InitFromFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }

            SetClientConfigData(ClientConfigData.Load(fileName));
            mConfigFileFullPath = fileName;

            return true;
        }

        void SetClientConfigData(ClientConfigData data)
        {
            mClientConfigData = data;
        }

        /// <summary>
        /// Picks the file that Save writes. It prefers the path the current instance was loaded
        /// from, then the user config folder. If Get throws CLIENTCONF_WITH_ERRORS, the regular
        /// config location is used, and any other CmException falls back to the user config folder.
        /// </summary>
        static string GetValidClientConfigFileToSave()
        {
            string path = string.Empty;
            try
            {
                path = ClientConfig.Get().GetClientConfigFullPath();
                if (path == null)
                {
                    path = UserConfigFolder.GetConfigFile(CLIENT_CONFIG_FILE_NAME);
                }
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "CLIENTCONF_WITH_ERRORS")
                    path = ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME);
                else
                    path = UserConfigFolder.GetConfigFile(CLIENT_CONFIG_FILE_NAME);
            }

            try
            {
                // Creates an empty file if needed, so the path exists before ClientConfigData.Save
                // writes to it.
                if (!File.Exists(path))
                {
                    FileStream fs = File.Create(path);
                    fs.Close();
                }
            }
            catch (UnauthorizedAccessException)
            {
                // If that location cannot be written, the file is placed in the application
                // directory instead.
                path = Path.Combine(
                    ApplicationLocation.GetAppPath(),
                    CLIENT_CONFIG_FILE_NAME);

                if (!File.Exists(path))
                {
                    FileStream fs = File.Create(path);
                    fs.Close();
                }
            }

            return path;
        }

        /// <summary>
        /// Every settings accessor that must have data reads through this property. It throws
        /// NotConfiguredClientException instead of ever returning null.
        /// </summary>
        ClientConfigData SafeData
        {
            get
            {
                if (mClientConfigData == null)
                {
                    string configFilePath = ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME);

                    // The error message names the file that was actually loaded, when one is
                    // known, in place of the default location.
                    if (mConfigFileFullPath != null)
                        configFilePath = mConfigFileFullPath;

                    throw new NotConfiguredClientException(configFilePath);
                }

                return mClientConfigData;
            }
        }
    }
}
