/*
 * Parses the tray app's command-line arguments into read-only flags and values. The constructor
 * runs ReadArguments once, then checks that an --add-credentials request came with everything it
 * needs. Bare switches are matched by exact text, a cloud drive open link is stored as a whole
 * argument, and anything else must be key=value. Two static helpers scan the raw array for
 * --configfolder and --skiplogfilecreation without building an instance; ReadArguments recognizes
 * neither.
 */
using System;

using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticGui;

namespace VcsTray
{
    internal class VcsTrayArguments
    {
        /// <summary>
        /// Parsing runs before validation, so the credential check sees the final value of each
        /// key, and a later duplicate overrides an earlier one.
        /// </summary>
        internal VcsTrayArguments(string[] args)
        {
            ReadArguments(args);

            string errorMessage;
            if (mAddCredentials)
            {
                // Only the add-credentials flag is validated; other requests such as
                // --createworkspace are accepted with whatever values were given.
                if (!CheckAddCredentialsParameters(
                    mWorkingMode, mUser, mToken, mServer, mCloudDrivePath, out errorMessage))
                {
                    // Clearing the flag turns an incomplete request into no request, so
                    // HasToAddCredentials is false, but the partial values stay readable through
                    // the properties.
                    mAddCredentials = false;
                    mLog.ErrorFormat("Unexpected error processing arguments: {0}", errorMessage);
                    // Each raw argument is logged with --password and --token values replaced, for
                    // example "--token=abc" is logged as "--token=***"; null entries are logged as
                    // they are.
                    foreach(string argument in args)
                        mLog.DebugFormat("Argument: {0}", MaskSecretArgument(argument));
                }
            }
        }

        internal bool HasSleepDebug()
        {
            // -1 is the unset marker, so an explicit "--sleepdebug=-1" also reads as no sleep.
            return mSleepInMilliseconds != -1;
        }

        internal bool HasToSkipOnboarding()
        {
            return mSkipOnboarding;
        }

        internal bool HasToSkipRegisterApp()
        {
            return mSkipRegisterApp;
        }

        public bool HasToCreateWorkspace()
        {
            // An empty value such as "--createworkspace=" counts as not requested, because only
            // null or empty is tested.
            return !string.IsNullOrEmpty(mWorkspaceNameToCreate);
        }

        internal bool HasToOpenCloudDriveLink()
        {
            return !string.IsNullOrEmpty(mOpenCloudDriveLink);
        }

        public bool HasToForceSync()
        {
            return mForceSync;
        }

        public bool HasToShowWhoAmI()
        {
            return mWhoAmI;
        }

        public bool HasToStartPlasticFs()
        {
            return mStartPlasticFs;
        }

        public bool HasToStartCloudDrive()
        {
            return mStartCloudDrive;
        }

        public bool HasCommandFile
        {
            get { return !string.IsNullOrEmpty(mCommandFile); }
        }

        public bool HasToAddCredentials
        {
            get { return mAddCredentials; }
        }

        internal int SleepInMilliseconds { get { return mSleepInMilliseconds; } }
        public string ClientConf { get { return mClientConf; } }
        public string WorkingMode { get { return mWorkingMode; } }
        public string Server { get { return mServer; } }
        public string CacheServer { get { return mCacheServer; } }
        public string TokenConfPath { get { return mTokenConfPath; } }
        public string CloudRegionsConf { get { return mCloudRegionsConf; } }
        public string User { get { return mUser; } }
        public string Token { get { return mToken; } }
        public string Password { get { return mPassword; } }
        public string WorkspaceNameToCreate { get { return mWorkspaceNameToCreate; } }
        public string BELBENEXConnectionTarget { get { return mBELBENEXConnectionTarget; } }
        internal string OpenCloudDriveLink { get { return mOpenCloudDriveLink; } }
        public string CommandFile { get { return mCommandFile; } }
        public string CloudDrivePath { get { return mCloudDrivePath; } }
        public string Organization { get { return mOrganization; } }
        /// <summary>
        /// Starts as RepId.Invalid and stays that value when --workspace-id is absent or its text
        /// does not parse.
        /// </summary>
        public RepId Workspace { get { return mWorkspace; } }

        /// <summary>
        /// Returns the value of the first matching key=value entry and ignores later ones; returns
        /// null when none matches. A value may itself be empty, as in "--configfolder=".
        /// </summary>
        internal static string GetConfigFolderArgument(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                {
                    continue;
                }

                // A bare "--configfolder" with no '=' is skipped here, since ReadArgumentValue
                // needs an '=' to be present.
                if (!IsKeyValueArgument(args[i]))
                    continue;

                string key = ReadArgumentKey(args[i]);

                if (key != CONFIG_FOLDER_ARG)
                    continue;

                return ReadArgumentValue(args[i]);
            }

            return null;
        }

        /// <summary>
        /// Only the exact bare switch counts; "--skiplogfilecreation=true" does not match.
        /// </summary>
        internal static bool HasToSkipLogFileCreationArgument(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                {
                    continue;
                }

                if (args[i] == SKIP_LOG_FILE_CREATION_ARG)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The checks run in a fixed order: exact switches, then the open-link test, then key=value
        /// parsing. Keys that are not recognized, and arguments without '=' that are not switches,
        /// are dropped without any log entry. Keys are compared with case.
        /// </summary>
        void ReadArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                {
                    continue;
                }

                if (args[i] == SKIP_ONBOARDING_ARG)
                {
                    mSkipOnboarding = true;
                    continue;
                }

                if (args[i] == SKIP_REGISTER_APP_ARG)
                {
                    mSkipRegisterApp = true;
                    continue;
                }

                if (args[i] == FORCE_SYNC_ARG)
                {
                    mForceSync = true;
                    continue;
                }

                if (args[i] == WHO_AM_I_ARG)
                {
                    mWhoAmI = true;
                    continue;
                }

                if (args[i] == START_PLASTIC_FS_ARG)
                {
                    mStartPlasticFs = true;
                    continue;
                }

                if (args[i] == START_CLOUD_DRIVE_ARG)
                {
                    mStartCloudDrive = true;
                    continue;
                }

                if (args[i] == ADD_CREDENTIALS_ARG)
                {
                    mAddCredentials = true;
                    continue;
                }

                // This runs before the key=value split, so a link that contains '=' is kept whole
                // and is not read as a key.
                if (ProcessCloudDriveLinkArgument(args[i]))
                    continue;

                if (!IsKeyValueArgument(args[i]))
                    continue;

                string key = ReadArgumentKey(args[i]);
                // The value keeps everything after the first '=', so "--password=a=b" gives the
                // key "--password" and the value "a=b".
                string value = ReadArgumentValue(args[i]);

                if (key == CLIENT_CONF_ARG)
                {
                    mClientConf = value;
                    continue;
                }

                if (key == TOKENS_CONF_ARG)
                {
                    mTokenConfPath = value;
                    continue;
                }

                if (key == CLOUDREGIONS_CONF_ARG)
                {
                    mCloudRegionsConf = value;
                    continue;
                }

                if (key == WORKING_MODE_ARG)
                {
                    mWorkingMode = value;
                    continue;
                }

                if (key == USER_ARG)
                {
                    mUser = value;
                    continue;
                }

                if (key == PASSWORD_ARG)
                {
                    mPassword = value;
                    continue;
                }

                if (key == TOKEN_ARG)
                {
                    mToken = value;
                    continue;
                }

                if (key == SERVER_ARG)
                {
                    mServer = value;
                    continue;
                }

                if (key == CACHE_SERVER_ARG)
                {
                    mCacheServer = value;
                    continue;
                }

                if (key == CREATE_WORKSPACE_ARG)
                {
                    mWorkspaceNameToCreate = value;
                    continue;
                }

                if (key == BELBENEX_CONNECTION_TARGET_ARG)
                {
                    mBELBENEXConnectionTarget = value;
                    continue;
                }

                if (key == COMMAND_FILE_ARG)
                {
                    mCommandFile = value;
                    continue;
                }

                if (key == CLOUD_DRIVE_PATH)
                {
                    mCloudDrivePath = value;
                    continue;
                }

                if (key == ORGANIZATION_ARG)
                {
                    mOrganization = value;
                    continue;
                }

                if (key == WORKSPACE_ARG)
                {
                    // A value that does not parse is logged but still stored, so Workspace returns
                    // RepId.Invalid and callers must compare against it.
                    mWorkspace = RepIdParser.FromString(value);
                    if (mWorkspace.Equals(RepId.Invalid))
                        mLog.ErrorFormat("Invalid workspace id {0}.", value);
                    continue;
                }

                if (key == SLEEP_DEBUG_ARG)
                {
                    // The value is read with int.Parse, so it must be a plain integer string.
                    mSleepInMilliseconds = int.Parse(value);
                    continue;
                }
            }
        }

        bool ProcessCloudDriveLinkArgument(string arg)
        {
            if (!CloudDrive.CloudDriveLink.IsOpenLink(arg))
                return false;

            mOpenCloudDriveLink = arg;
            return true;
        }

        static bool IsKeyValueArgument(string argument)
        {
            // The '=' must come after at least one character, so "=x" and a bare "--server" are
            // both rejected.
            return argument.IndexOf(EQUALS) > 0;
        }

        static string ReadArgumentKey(string argument)
        {
            // Splits on every '=', but only the part before the first one is kept.
            return argument.Split(EQUALS)[0];
        }

        static string ReadArgumentValue(string argument)
        {
            // Limits the split to two parts so that later '=' characters stay in the value;
            // callers check IsKeyValueArgument first, so index 1 always exists.
            return argument.Split(new char[] { EQUALS }, 2)[1];
        }

        /// <summary>
        /// Only --password and --token values are hidden; every other argument, including
        /// --username, is returned unchanged.
        /// </summary>
        static string MaskSecretArgument(string argument)
        {
            if (argument == null || !IsKeyValueArgument(argument))
                return argument;

            string key = ReadArgumentKey(argument);

            if (key != PASSWORD_ARG && key != TOKEN_ARG)
                return argument;

            return key + EQUALS + "***";
        }

        bool CheckAddCredentialsParameters(
            string workingMode,
            string user,
            string token,
            string server,
            string cloudDrivePath,
            out string errorMessage)
        {
            // The password is not part of this check; the token is the required secret. Empty
            // strings fail in the same way as missing ones.
            bool bIsValid =
                !string.IsNullOrEmpty(workingMode) &&
                !string.IsNullOrEmpty(user) &&
                !string.IsNullOrEmpty(token) &&
                !string.IsNullOrEmpty(server) &&
                !string.IsNullOrEmpty(cloudDrivePath);

            if (!bIsValid)
            {
                errorMessage =
                    "Invalid parameters for --add-credentials command. " +
                    "You must provide --workingmode, --username, --token, --server " +
                    "and --cloud-drive-path.";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        RepId mWorkspace = RepId.Invalid;
        int mSleepInMilliseconds = -1;

        string mClientConf;
        string mTokenConfPath;
        string mCloudRegionsConf;
        string mWorkingMode;
        string mUser;
        string mPassword;
        string mToken;
        string mServer;
        string mCacheServer;
        string mWorkspaceNameToCreate;
        string mBELBENEXConnectionTarget;

        string mOpenCloudDriveLink;
        string mCommandFile;
        string mCloudDrivePath;
        string mOrganization;

        bool mSkipOnboarding;
        bool mSkipRegisterApp;
        bool mForceSync;
        bool mAddCredentials;
        bool mWhoAmI;
        bool mStartPlasticFs;
        bool mStartCloudDrive;

        const char EQUALS = '=';

        const string SLEEP_DEBUG_ARG = "--sleepdebug";
        const string SKIP_ONBOARDING_ARG = "--skiponboarding";
        const string SKIP_REGISTER_APP_ARG = "--skipregisterapp";
        const string SKIP_LOG_FILE_CREATION_ARG = "--skiplogfilecreation";
        const string CLIENT_CONF_ARG = "--clientconf";
        const string TOKENS_CONF_ARG = "--tokensconf";
        const string CLOUDREGIONS_CONF_ARG = "--cloudregionsconf";
        const string WORKING_MODE_ARG = "--workingmode";
        const string ADD_CREDENTIALS_ARG = "--add-credentials";
        const string USER_ARG = "--username";
        const string PASSWORD_ARG = "--password";
        const string TOKEN_ARG = "--token";
        const string SERVER_ARG = "--server";
        const string CACHE_SERVER_ARG = "--cacheserver";
        const string CONFIG_FOLDER_ARG = "--configfolder";
        const string COMMAND_FILE_ARG = "--command-file";
        const string CLOUD_DRIVE_PATH = "--cloud-drive-path";

        const string CREATE_WORKSPACE_ARG = "--createworkspace";
        const string BELBENEX_CONNECTION_TARGET_ARG = "--uvcsconnectiontarget";
        const string FORCE_SYNC_ARG = "--force-sync";
        const string WHO_AM_I_ARG = "--whoami";
        const string ORGANIZATION_ARG = "--organization";
        const string WORKSPACE_ARG = "--workspace-id";

        const string START_PLASTIC_FS_ARG = "--start-plasticfs";
        const string START_CLOUD_DRIVE_ARG = "--start-cloud-drive";

        static readonly ILog mLog = LogManager.GetLogger("VcsTrayArguments");
    }
}
