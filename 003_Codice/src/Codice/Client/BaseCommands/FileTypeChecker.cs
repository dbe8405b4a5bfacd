/*
 * Decides whether a file is binary or text. Rules come from up to three filetypes.conf files
 * loaded into one matcher in this order: the workspace's own file, the user file in the install
 * configuration folder (created with a localized header when missing), and a global file resolved
 * through IGlobalConfig. IsBinary first asks GetMatchedType, which tries those rules and then the
 * well-known type list. Only an Unknown result falls through to FileTypePredictor, which reads the
 * file content. Every IsBinary overload ends in the five-argument one.
 */
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils.Buffers;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class FileTypeChecker : IFileTypeChecker
    {
        public const string FILE_TYPES_NAME = "filetypes.conf";

        /// <summary>
        /// With no workspace, only the user file is loaded.
        /// </summary>
        public FileTypeChecker(bool bAllowDownloadGlobalConfigFromServer)
            : this(GlobalConfig.Instance, null, bAllowDownloadGlobalConfigFromServer)
        {
        }

        public FileTypeChecker(IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo, bool bAllowDownloadGlobalConfigFromServer)
        {
            mPathValueMatcher = new PathValueMatcher<FileType>(Parser);

            string wkConfigFilePath = null;
            string globalConfigFilePath = null;

            if (wkInfo != null)
            {
                wkConfigFilePath = WorkspaceFilter.GetWorkspaceConfigurationFile(
                    wkInfo.ClientPath, FILE_TYPES_NAME);

                // The global file is looked up only when there is a workspace and a non-null
                // config.
                if (globalConfig != null)
                {
                    globalConfigFilePath = globalConfig.GetGlobalConfigFileNameForWorkspace(
                        wkInfo, "workspacetree", FILE_TYPES_NAME,
                        bAllowDownloadGlobalConfigFromServer);
                }
            }

            Initialize(mPathValueMatcher, wkConfigFilePath, globalConfigFilePath);
        }

        public FileTypeChecker(IGlobalConfig globalConfig,
            RepositorySpec repSpec, string wkConfigFilePath, bool bAllowDownloadGlobalConfigFromServer)
        {
            mPathValueMatcher = new PathValueMatcher<FileType>(Parser);

            // Unlike the workspace constructor, globalConfig is dereferenced without a null check,
            // and wkConfigFilePath is taken as given.
            string globalConfigFilePath = globalConfig.GetGlobalConfigFileNameForRepository(
                repSpec, "workspacetree", FILE_TYPES_NAME,
                bAllowDownloadGlobalConfigFromServer);

            Initialize(mPathValueMatcher, wkConfigFilePath, globalConfigFilePath);
        }

        public bool IsBinary(string fullPath)
        {
            return IsBinary(fullPath, true);
        }

        public bool IsBinary(string fullPath, bool bUseFileTypePredictor)
        {
            // TickCount start value; StatTimer records the elapsed time in finally, also when an
            // exception propagates.
            int timer = System.Environment.TickCount;

            try
            {
                string fileName = System.IO.Path.GetFileName(fullPath);
                // fullPath doubles as contentPath, so the predictor reads the file itself.
                return IsBinary(fullPath, fileName, System.IO.Path.GetExtension(fileName), bUseFileTypePredictor, fullPath);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerIsBinaryPath, timer);
            }
        }

        public bool IsBinary(string fullPath, string fileName, string ext, bool bUseFileTypePredictor)
        {
            return IsBinary(fullPath, fileName, ext, bUseFileTypePredictor, fullPath);
        }

        /// <summary>
        /// contentPath may name a different file than fullPath: rules match fullPath, while the
        /// predictor reads contentPath.
        /// </summary>
        public bool IsBinary(string fullPath, string fileName, string ext, string contentPath)
        {
            return IsBinary(fullPath, fileName, ext, true, contentPath);
        }

        public bool IsBinary(string fullPath, string fileName, string ext,
            bool bUseFileTypePredictor, string contentPath)
        {
            FileType fileType = GetMatchedType(fullPath, fileName, ext);

            // Any decided type wins over content inspection, e.g. a matched Text returns false
            // without opening the file.
            if (fileType != FileType.Unknown)
                return fileType == FileType.Binary;

            // With prediction off or no content to read, unknown files are treated as binary.
            if (!bUseFileTypePredictor || string.IsNullOrEmpty(contentPath))
                return true;

            return FileTypePredictor.IsBinary(contentPath);
        }

        public FileType GetMatchedType(string fullPath, string fileName, string ext)
        {
            FileType fileType;

            // A rule that yields Unknown counts as no match, so the well-known list still decides.
            if (mPathValueMatcher.TryMatchValue(fullPath, fileName, ext, out fileType)
                    && fileType != FileType.Unknown)
            {
                return fileType;
            }

            return WellKnownFileTypes.GetFileType(fileName, ext);
        }

        static void Initialize(
            PathValueMatcher<FileType> pathValueMatcher,
            string wkConfigFilePath,
            string globalConfigFilePath)
        {
            // Load order is workspace, user, global; how entries from several files combine is
            // left to PathValueMatcher.
            if (!string.IsNullOrEmpty(wkConfigFilePath))
                LoadConfigurationFile(pathValueMatcher, wkConfigFilePath);

            LoadUserConfiguration(pathValueMatcher);

            if (string.IsNullOrEmpty(globalConfigFilePath))
                return;

            LoadConfigurationFile(pathValueMatcher, globalConfigFilePath);
        }

        static void LoadUserConfiguration(
            PathValueMatcher<FileType> pathValueMatcher)
        {
            string confFilePath = WorkspaceFilter.
                GetInstallConfigurationFile(FILE_TYPES_NAME);

            // The created file gives users a stub to edit; an existing file is never overwritten.
            CreateFileIfNotExist(confFilePath);
            LoadConfigurationFile(pathValueMatcher, confFilePath);
        }

        static void LoadConfigurationFile(
            PathValueMatcher<FileType> pathValueMatcher, string configFilePath)
        {
            if (!System.IO.File.Exists(configFilePath))
                return;

            pathValueMatcher.LoadPatternsFile(configFilePath);
        }

        static void CreateFileIfNotExist(string file)
        {
            if (System.IO.File.Exists(file))
                return;

            System.IO.StreamWriter sw = null;

            try
            {
                string header = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FileTypesFileHeader);

                // The finally closes the writer even if writing the header throws.
                sw = System.IO.File.CreateText(file);
                sw.WriteLine(header);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        readonly PathValueMatcher<FileType> mPathValueMatcher;

        /// <summary>
        /// Internal and static so other code parses filetypes.conf lines the same way; values go
        /// through FileTypeParser.
        /// </summary>
        internal static readonly PathValueColonLineParser<FileType> Parser =
            new PathValueColonLineParser<FileType>(
                new FileTypeParser());
    }
}
