using System;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncSettings
    {
        public string Type;
        public string RootPath = string.Empty;
        public Guid LastSyncedCset = Guid.Empty;
        /// <summary>
        /// -1 means nothing from the foreign side has been synced yet.
        /// </summary>
        public int LastForeignCset = -1; // it may be a changeset or a revision but it's an int in both cases
        public string User = string.Empty;
        public string Password = string.Empty;
        public string AutoLinkedCommentFormat = BaseCommandsLocalization.GetString(
            BaseCommandsLocalization.Name.BisyncAutoLinkedCommentFormat);
        public bool bIncludeTrace;
        public bool bDontCheckMultiHead = false;
        public SyncCommit.PlasticOwnerType OwnerType = SyncCommit.PlasticOwnerType.Committer;
        public bool bBypassMetadataToComment = false;
        public bool bContinueOnP4Error = false;
        public bool bIsCaseInsensitive = false;
        public string CommentSeparator = Environment.NewLine + Environment.NewLine;
        /// <summary>
        /// -1 leaves this bound unset.
        /// </summary>
        public int LastRevisionToPull = -1;
        public int FirstRevisionToPull = -1;
        public string SkipGitPathsFile = null;
        public string SkipP4PathsFile = null;
        public string SkipP4BranchesFile = null;
        public string SkipPlasticBranchesFile = null;
        public string ExcludedFoldersFile = null;
        public bool bDontRemoveWorkspace = false;
        public bool bUseGitLfs = true;
        public string GitMainBranchName = string.Empty;
        public int GitPushChunkSize = 0;
        public string P4MainBranchFolder = string.Empty;
        public string P4BranchesFolder = string.Empty;
        public int P4Threads = -1;

        // GitConfig
        public bool TryCreateRepoIfEmpty { get; set; }
        public string CreateEmptyRepoOwner { get; set; }
        public DiffOptions DiffOptions = new DiffOptions();

        public Repository Repository
        {
            get { return mRepository; }
        }

        public string Url
        {
            get { return mRepository == null ? string.Empty : mRepository.Url; }
        }

        public string CustomTmpWkPath; // used to pass the tmp wk from the gui to cm

        public SyncSettings()
        {
        }

        public SyncSettings(string repository)
        {
            mRepository = new Repository(repository);
        }

        /// <summary>
        /// The case rule comes from the argument's settings, not from this object. Throws if this
        /// object has no Repository.
        /// </summary>
        public bool SameSettings(SyncSettings settings)
        {
            if (Type != settings.Type)
                return false;

            if (!Repository.Equals(settings.Repository))
                return false;

            StringComparison comparison = settings.bIsCaseInsensitive
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // Multibranch Perforce is identified by its two branch folders, and every other type
            // by its RootPath.
            if (Type == "p4multibranch")
            {
                return P4MainBranchFolder.Equals(settings.P4MainBranchFolder, comparison)
                    && P4BranchesFolder.Equals(settings.P4BranchesFolder, comparison);
            }

            return RootPath.Equals(settings.RootPath, comparison);
        }

        /// <summary>
        /// Copies only the identity fields and the sync position. Credentials, skip files and other
        /// options keep the values this object already has.
        /// </summary>
        public void ReuseStoredSettings(SyncSettings settings)
        {
            mRepository = settings.Repository;
            RootPath = settings.RootPath;
            LastSyncedCset = settings.LastSyncedCset;
            LastForeignCset = settings.LastForeignCset;
            P4MainBranchFolder = settings.P4MainBranchFolder;
            P4BranchesFolder = settings.P4BranchesFolder;
        }

        public void SetRepositoryFromString(string repositoryUrl)
        {
            mRepository = new Repository(repositoryUrl);
        }

        private Repository mRepository;
    }

    public class DiffOptions
    {
        // 20% of the charactes (in each line) of the original file may have been modified for
        // the lineDiff to consider the file as modified.
        public double TxtMatchingAllowedChangesPerUnit = 0.2;
        
        // 10% of the bytes of the original file may have been modified for the byteDiffer to
        // consider the file as modified.
        public double BinMatchingAllowedChangesPerUnit = 0.1;

        // 40% of the parents of a directory may have been modified for the directory to be
        // considered modified.
        public double DirMatchingAllowedChangesPerUnit = 0.4;

        // For text files we check their size in disk instead of trying to diff them. If
        // they have more than the allowed bytes, we consider them modified.
        public long TxtMatchingMaxAllowedSizeInBytes = 512000; // 0.5 MB
    }
}
