/*
 * Holds the client settings that XmlSerializer reads from and writes to the client configuration
 * file, mostly as "yes"/"no" strings that typed getters turn into bools or enums. Load and IsValid
 * both go through Deserialize, which after reading raises stored thread counts of 1 to 2. When an
 * LDAP working mode points at a cloud server with a non-LDAP security string, Deserialize also
 * switches it to SSO and writes the file back at once. Save stamps LastRunningEdition and calls
 * DiffMergeToolConfig.SetDefaultDiffAndMergeTools before serializing, and SaveDefaultWorkspace
 * chains Load, Save and an update of the in-memory ClientConfig.
 */
using System;
using System.IO;

using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class ClientConfigData
    {
        /// <summary>
        /// Each public field becomes one XML element. Fields without a DefaultValue attribute are
        /// written whenever they are not null, so with these initializers ShowPerformanceWarnings
        /// and CheckinQueuesSize always appear in a saved file, while Language stays out until it
        /// is set.
        /// </summary>
        public string Language;
        public string WorkspaceServer;
        public string WorkingMode;
        public string SecurityConfig;
        /// <summary>
        /// A missing element keeps the initializer value, because XmlSerializer only assigns the
        /// fields whose elements it finds. When read through GetBoolValueFromString, "yes" and
        /// "true" in any case mean on and any other text means off.
        /// </summary>
        public string ShowPerformanceWarnings = "yes";
        public string MergeWithPendingChanges = "no";
        public string StackTrace = "no";
        public string SetFilesAsReadOnly = "no";
        public string SetRevisionFileDate = "no";
        public string SupportSmbWorkspaces = "no";
        public string PerformAddPlusCi = "no";
        public string CheckFileContentForChanged = "no";
        public string CaseSensitiveFsOnMac = "no";
        public string SameItemDifferentCaseError = "no";
        /// <summary>
        /// Written by SaveDefaultWorkspace, which also pushes the same value into the running
        /// ClientConfig.
        /// </summary>
        public string CurrentWorkspace;

        [DefaultValue(".plastic")]
        public string WkConfigDir = ".plastic";

        [DefaultValue(".unityclouddrive")]
        public string CloudDriveWkConfigDir = ".unityclouddrive";

        public int CheckinQueuesSize = 50;

        /// <summary>
        /// The attribute and the field both say 6. XmlSerializer leaves out a value only when it
        /// equals the DefaultValue, so 6 is left out and every other value is written.
        /// </summary>
        [DefaultValue(6)]
        public short DownloadPoolSize = 6;

        [DefaultValue(4)]
        public int UploadCompressionSize = 4;

        [DefaultValue(4)]
        public int UploadReadPoolSize = 4;

        [DefaultValue(6)]
        public int Upload_SendDataThreadCount = 6;

        [DefaultValue(5000)]
        public int WatcherMaxAllowedEventsPerSecond = 5000;

        [DefaultValue("yes")]
        public string WatcherEnabled = "yes";

        public MergeToolData[] MergeTools;
        public DiffToolData[] DiffTools;
        public ExtensionConfig[] Extensions;
        public TriggerVariable[] TriggerVariables;

        /// <summary>
        /// An empty value reads as EolConversion.None; any other text must name an EolConversion
        /// member, matched without case, or GetAutoEolConversion throws.
        /// </summary>
        [DefaultValue("")]
        public string AutoEolConversion = "";

        public string CacheServer;

        [DefaultValue(0)]
        public int NumBlobWriters = 0;

        [DefaultValue(20)]
        public int NumBlobReaders = 20;

        [DefaultValue(8)]
        public int NumBlobCleaners = 8;

        [DefaultValue(10 * 1024 * 1024)]
        public long MaxPreviewFileSize = 10 * 1024 * 1024;

        [DefaultValue(false)]
        public bool FIPSCompliant = false;

        /// <summary>
        /// Save overwrites this with InstalledEdition.Get() every time, so a value assigned by
        /// callers never reaches the file.
        /// </summary>
        [DefaultValue("")]
        public string LastRunningEdition = string.Empty;

        [DefaultValue("no")]
        public string UseChangeTrackerService = "no";

        [DefaultValue(8089)]
        public int UsnJournalPort = 8089;

        [DefaultValue("no")]
        public string IgnoreFsProt = "no";

        /// <summary>
        /// A missing element keeps "yes", but an element that is present and empty reads as false
        /// in IsServerSideMergeEnabled.
        /// </summary>
        [DefaultValue("yes")]
        public string ServerSideMergeEnabled = "yes";

        [DefaultValue("yes")]
        public string CheckRevisionMetadataSize = "yes";

        /// <summary>
        /// Holds a UserAction member name, written by SetPendingChangesOnSwitchAction and parsed
        /// back without case by GetPendingChangesOnSwitchAction.
        /// </summary>
        public string PendingChangesOnSwitchAction;
        public string FindOutputDateFormat;
        public string OutputDateFormat;
        public string SyncFolder;

        [DefaultValue("yes")]
        public string CheckFileSystemLocksBeforeMerge = "yes";

        [DefaultValue("no")]
        public string DynamicBranchExplorerLayout = "no";

        [DefaultValue(30)]
        public int BufferPool_StatsFrequencyInMinutes = 30;

        [DefaultValue(0)]
        public int BufferPool_MinBufferSizeInKB = 0;

        [DefaultValue(0)]
        public int BufferPool_MaxBufferSizeInMB = 0;

        /// <summary>
        /// XmlSerializer does not write constants, so these defaults exist only in code; the string
        /// is semicolon-separated key=value pairs. The matching field starts null and, like any
        /// null string, is left out of the file until set.
        /// </summary>
        public const string DEFAULT_BUFFERPOOL_NUM_BUFFERS_BEFORE_WAIT = "1KB=16384;2KB=4096;4KB=2048;8KB=1024;16KB=512;32KB=256;64KB=128;128KB=96;256KB=48;512KB=24;1MB=20;2MB=20;4MB=20;8MB=10;16MB=10";
        [DefaultValue(null)]
        public string BufferPool_NumBuffersBeforeWait = null;
        public const string DEFAULT_BUFFERPOOL_WAIT_TIME = "0=100";
        [DefaultValue(null)]
        public string BufferPool_WaitTime = null;
        const int KB = 1024;
        const int MB = (1024 * KB);
        /// <summary>
        /// KB is 1024 and MB is 1,048,576, so the minimum default is 1,024 and the maximum default
        /// is 16,777,216.
        /// </summary>
        public const int DEFAULT_BUFFERPOOL_MIN_BUFFER_SIZE = KB;
        public const int DEFAULT_BUFFERPOOL_MAX_BUFFER_SIZE = 16 * MB;

        [DefaultValue("no")]
        public string PlasticProtoEnableLz4 = "no";

        [DefaultValue("yes")]
        public string CheckSslCertificateRevocationList = "yes";

        [DefaultValue(3000)]
        public int SocketConnectTimeoutMillisec = 3000;

        [DefaultValue("no")]
        public string LeaveConnectionsOpen = "no";

        [DefaultValue("no")]
        public string EnableNewWorkspaceTreeFormat = "no";

        [DefaultValue(8)]
        public int WorkspaceTreeVersionForNewWorkspaces = 8;

        [DefaultValue(8)]
        public int WorkspaceTreeVersionForExistingWorkspaces = 8;

        /// <summary>
        /// This is "yes" on every platform except Windows NT. On Windows it is "yes" only when the
        /// major version is at least 10 and the build is at least 14972. Because the DefaultValue
        /// is null, both "yes" and "no" are written to the file.
        /// </summary>
        [DefaultValue(null)]
        public string EnableSymlinkSupportOnWindows =
            Environment.OSVersion.Platform != PlatformID.Win32NT ||
            (Environment.OSVersion.Version.Build >= 14972 && Environment.OSVersion.Version.Major >= 10) ?
                "yes" : "no";

        [DefaultValue("no")]
        public string ForceLanguage = "no";

        [DefaultValue("no")]
        public string EnableCloudProfiles = "no";

        [DefaultValue("yes")]
        public string PurgeEnabled = "yes";

        /// <summary>
        /// Has no initializer, so it starts null; null and "" are both left out on save.
        /// TryFixWrongWorkingModeForSSO passes it to the server builder when it is not empty.
        /// </summary>
        [DefaultValue("")]
        public string AlternativeCloudServer;

        /// <summary>
        /// Case-insensitive match against "yes" or "true": "YES" and "True" give true, while "1",
        /// "on" or "no" give false.
        /// </summary>
        bool GetBoolValueFromString(string val)
        {
            return val.Equals(
                "yes", StringComparison.InvariantCultureIgnoreCase)
                || val.Equals("true", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// An empty value reads as off here, whereas GetShowPerformanceWarnings and
        /// EnableCheckSslCertificateRevocationList treat empty as on.
        /// </summary>
        public bool GetMergeWithPendingChanges()
        {
            if (string.IsNullOrEmpty(this.MergeWithPendingChanges))
                return false;

            return GetBoolValueFromString(this.MergeWithPendingChanges);
        }

        public bool GetShowPerformanceWarnings()
        {
            if (string.IsNullOrEmpty(this.ShowPerformanceWarnings))
                return true;

            return GetBoolValueFromString(this.ShowPerformanceWarnings);
        }

        public bool GetDumpStackTrace()
        {
            if (string.IsNullOrEmpty(this.StackTrace))
                return false;

            return GetBoolValueFromString(this.StackTrace);
        }

        /// <summary>
        /// This getter and the others that skip the IsNullOrEmpty check call Equals on the field
        /// itself, so they rely on it not being null; each of those fields gets a value from its
        /// initializer.
        /// </summary>
        public bool GetCaseSensitiveFsOnMac()
        {
            return GetBoolValueFromString(this.CaseSensitiveFsOnMac);
        }

        public bool GetSameFileDifferentCaseError()
        {
            return GetBoolValueFromString(this.SameItemDifferentCaseError);
        }

        public bool GetKeepFilesAsReadOnly()
        {
            return GetBoolValueFromString(this.SetFilesAsReadOnly);
        }

        public bool GetKeepRevisionFileDate()
        {
            return GetBoolValueFromString(this.SetRevisionFileDate);
        }

        public bool GetSupportSmbWorkspaces()
        {
            return GetBoolValueFromString(this.SupportSmbWorkspaces);
        }

        public bool GetPerformAddPlusCi()
        {
            return GetBoolValueFromString(this.PerformAddPlusCi);
        }

        public bool GetCheckFileContentForChanged()
        {
            return GetBoolValueFromString(this.CheckFileContentForChanged);
        }

        public bool IsWatcherEnabled()
        {
            return GetBoolValueFromString(this.WatcherEnabled);
        }

        public bool IsFileSystemLocksCheckBeforeMergeEnabled()
        {
            return GetBoolValueFromString(this.CheckFileSystemLocksBeforeMerge);
        }

        public bool IsDynamicBranchExplorerLayoutEnabled()
        {
            return GetBoolValueFromString(this.DynamicBranchExplorerLayout);
        }

        public bool IsNewWorkspaceTreeFormatEnabled()
        {
            return GetBoolValueFromString(this.EnableNewWorkspaceTreeFormat);
        }

        public bool IsForceLanguage()
        {
            return GetBoolValueFromString(this.ForceLanguage);
        }

        public bool IsSymlinkSupportEnabledOnWindows()
        {
            return GetBoolValueFromString(this.EnableSymlinkSupportOnWindows);
        }

        public bool IsPurgeEnabled()
        {
            return GetBoolValueFromString(this.PurgeEnabled);
        }

        public bool EnableLz4InPlasticProto()
        {
            return GetBoolValueFromString(this.PlasticProtoEnableLz4);
        }

        /// <summary>
        /// An empty element keeps revocation checking on.
        /// </summary>
        public bool EnableCheckSslCertificateRevocationList()
        {
            if (string.IsNullOrEmpty(this.CheckSslCertificateRevocationList))
                return true;

            return GetBoolValueFromString(this.CheckSslCertificateRevocationList);
        }

        public bool EnableLeaveConnectionsOpen()
        {
            return GetBoolValueFromString(this.LeaveConnectionsOpen);
        }

        public bool IsCloudProfilesEnabled()
        {
            return GetBoolValueFromString(this.EnableCloudProfiles);
        }

        /// <summary>
        /// Enum.Parse with ignoreCase true: "none" gives EolConversion.None, and a name that
        /// matches no member throws ArgumentException.
        /// </summary>
        public EolConversion GetAutoEolConversion()
        {
            if (string.IsNullOrEmpty(this.AutoEolConversion))
                return EolConversion.None;

            return (EolConversion)Enum.Parse(
                typeof(EolConversion),
                this.AutoEolConversion,
                true);
        }

        public UserAction GetPendingChangesOnSwitchAction()
        {
            if (string.IsNullOrEmpty(this.PendingChangesOnSwitchAction))
                return UserAction.None;

            return (UserAction)Enum.Parse(
                typeof(UserAction),
                this.PendingChangesOnSwitchAction,
                true);
        }

        public bool GetIgnoreFsProt()
        {
            return GetBoolValueFromString(this.IgnoreFsProt);
        }

        public bool IsServerSideMergeEnabled()
        {
            if (string.IsNullOrEmpty(this.ServerSideMergeEnabled))
                return false;

            return GetBoolValueFromString(this.ServerSideMergeEnabled);
        }

        /// <summary>
        /// The setters write only "yes" or "no", never "true", so a file saved after them keeps the
        /// yes/no form.
        /// </summary>
        public void SetMergeWithPendingChanges(bool boolValue)
        {
            this.MergeWithPendingChanges = boolValue ? "yes" : "no";
        }

        public void SetKeepFilesAsReadOnly(bool boolValue)
        {
            this.SetFilesAsReadOnly = boolValue ? "yes" : "no";
        }

        public void SetKeepOriginalCreationFileDate(bool boolValue)
        {
            this.SetRevisionFileDate = boolValue ? "yes" : "no";
        }

        public void SetSupportSmbWorkspaces(bool boolValue)
        {
            this.SupportSmbWorkspaces = boolValue ? "yes" : "no";
        }

        public void SetCheckFileContentForChanged(bool boolValue)
        {
            this.CheckFileContentForChanged = boolValue ? "yes" : "no";
        }

        public void SetPerformAddPlusCi(bool boolValue)
        {
            this.PerformAddPlusCi = boolValue ? "yes" : "no";
        }

        public void SetSameFileDifferentCase(bool boolValue)
        {
            this.SameItemDifferentCaseError = boolValue ? "yes" : "no";
        }

        public void SetSymlinkSupportOnWindows(bool boolValue)
        {
            this.EnableSymlinkSupportOnWindows = boolValue ? "yes" : "no";
        }

        public void SetPendingChangesOnSwitchAction(
            UserAction selectedAction)
        {
            // Stores the member name, e.g. UserAction.None becomes "None", which the getter parses
            // back to the same value.
            this.PendingChangesOnSwitchAction = selectedAction.ToString();
        }

        /// <summary>
        /// Returns false instead of throwing when the XML cannot be read. Opening the file is
        /// outside the inner catch, so a missing or locked file still throws. Because it runs the
        /// full Deserialize, a valid file that needs the SSO working-mode repair is rewritten even
        /// here.
        /// </summary>
        public static bool IsValid(string filename)
        {
            return Deserialize(filename, false) != null;
        }

        /// <summary>
        /// Throws CmClientException with key CLIENTCONF_WITH_ERRORS when the XML cannot be read,
        /// and otherwise returns the data after both repairs.
        /// </summary>
        public static ClientConfigData Load(string filename)
        {
            return Deserialize(filename, true);
        }

        /// <summary>
        /// If Load throws, neither the file nor the in-memory config changes; the in-memory
        /// workspace is updated only after Save returns.
        /// </summary>
        public static void SaveDefaultWorkspace(string currentWorkspace)
        {
            string file = ClientConfig.Get().GetClientConfigFullPath();
            ClientConfigData data = Load(file);
            data.CurrentWorkspace = currentWorkspace;
            Save(file, data);

            ClientConfig.Get().SetCurrentWorkspace(currentWorkspace);
        }

        internal bool GetCheckRevisionMetadataSize()
        {
            return GetBoolValueFromString(this.CheckRevisionMetadataSize);
        }

        internal static void Save(string file, ClientConfigData data)
        {
            // Stamped on every save, before logging and serializing, so the log lines show the
            // value actually written.
            data.LastRunningEdition = InstalledEdition.Get();

            Logger.DebugFormat(
                "About to save the following value for LastRunningEdition: [{0}] on file [{1}]",
                data.LastRunningEdition, file);

            DiffMergeToolConfig.SetDefaultDiffAndMergeTools(data);

            // FileMode.Create truncates an existing file before anything is written, and
            // FileShare.Read lets other readers open it meanwhile. The stream is opened outside
            // the try, so failing to open the file throws to the caller rather than being logged.
            FileStream stream = new FileStream(file,
                FileMode.Create, FileAccess.Write, FileShare.Read);

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ClientConfigData));

                // Disposing the writer flushes it before the finally block closes the underlying
                // stream.
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    xmlSerializer.Serialize(writer, data);
                }

                Logger.DebugFormat(
                    "Successfully saved the following value for LastRunningEdition: [{0}] on file [{1}]",
                    data.LastRunningEdition, file);
            }
            catch (Exception ex)
            {
                // Serialization errors are logged and not rethrown; by this point FileMode.Create
                // has already truncated the file.
                Logger.ErrorFormat(
                    "Failed to serialize client config data to file [{0}]. Calculated LastRunningEdition value was: [{1}]. Error: {2}",
                    file,
                    data == null ? string.Empty : data.LastRunningEdition,
                    ex.Message);
                Logger.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
            finally
            {
                stream.Close();
            }
        }

        static ClientConfigData Deserialize(string filename, bool bThrowOnError)
        {
            int tick = Environment.TickCount;

            ClientConfigData data = null;
            FileStream stream = null;

            try
            {
                stream = new FileStream(filename,
                    FileMode.Open, FileAccess.Read, FileShare.Read);

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ClientConfigData));

                try
                {
                    data = (ClientConfigData)xmlSerializer.Deserialize(stream);
                }
                catch (Exception ex)
                {
                    // With bThrowOnError false a parse failure yields null; the finally block
                    // still closes the stream and logs the time.
                    if (!bThrowOnError)
                        return null;

                    string innerMsg = string.Empty;

                    // XmlSerializer reports malformed XML as an InvalidOperationException whose
                    // inner XmlException holds the line and position text; any other inner
                    // exception leaves the message empty.
                    if (ex.InnerException is System.Xml.XmlException)
                    {
                        innerMsg = Localization.GetCorrectExceptionMessage(
                            ex.InnerException.Message);
                    }

                    throw new CmClientException("CLIENTCONF_WITH_ERRORS", innerMsg);
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }

                Logger.DebugFormat("Time loading client.conf ({0}) {1} ms",
                    filename, Environment.TickCount - tick);
            }

            // Runs after the finally block has closed the read stream, which matters because Save
            // below reopens the same file with FileMode.Create. Both repairs return at once on
            // null data.
            FixOldDefaulValuesForDownloadAndCompressionThreadsCountSettings(data);

            if (TryFixWrongWorkingModeForSSO(data))
            {
                Logger.Debug("Wrong working mode detected for SSO on the client.conf. Updated the client.conf with the right working mode.");
                try
                {
                    // Writes the repaired working mode back to the file just read. Any exception
                    // from Save, such as failing to open the file, is logged as a warning, and the
                    // repaired data is still returned.
                    Save(filename, data);
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat("Cannot update the client.conf with the righ working mode. Error:{0}", ex.Message);
                }
            }

            return data;
        }

        /// <summary>
        /// Returns true and sets WorkingMode to SSO only when all of these hold: the mode is LDAP,
        /// compared without case; SecurityConfig contains '@'; SecurityConfig does not parse as
        /// LDAP parameters; and the workspace server resolves to a cloud server. Each failed check
        /// returns false and leaves the data untouched.
        /// </summary>
        private static bool TryFixWrongWorkingModeForSSO(ClientConfigData data)
        {
            if (data == null)
                return false;

            if (!SEIDWorkingMode.LDAPWorkingMode.ToString().Equals(data.WorkingMode, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrEmpty(data.SecurityConfig) || data.SecurityConfig.IndexOf('@') < 0)
                return false;

            Codice.CM.SEIDInfo.LdapParameters ldapInfo;
            // A string that parses as LDAP parameters is kept as a real LDAP setup.
            if (Codice.CM.SEIDInfo.TryParseLdapParameters.TryFromSecurityConfigString(data.SecurityConfig, out ldapInfo))
            {
                return false;
            }

            PlasticPipe.BuildPlasticServer server = new PlasticPipe.BuildPlasticServer();

            if (!string.IsNullOrEmpty(data.AlternativeCloudServer))
                server.SetAlternativeCloudServer(data.AlternativeCloudServer);

            if (!server.FromString(data.WorkspaceServer).IsCloud)
                return false;

            data.WorkingMode = SEIDWorkingMode.SSOWorkingMode.ToString();
            return true;
        }

        /// <summary>
        /// Raises a stored value of 1 to 2 for DownloadPoolSize and UploadCompressionSize and
        /// leaves values such as 0, 2 or 6 as they are. For example, DownloadPoolSize 1 is read
        /// back as 2 and is written as 2 on the next save.
        /// </summary>
        static void FixOldDefaulValuesForDownloadAndCompressionThreadsCountSettings(
            ClientConfigData data)
        {
            if (data == null)
                return;

            if (data.DownloadPoolSize == 1)
                data.DownloadPoolSize = 2;

            if (data.UploadCompressionSize == 1)
                data.UploadCompressionSize = 2;
        }

        static readonly ILog Logger = LogManager.GetLogger("ClientConfig");
    }
}
