/*
 * Gives the diff view a file path for each side of an entry. Remote revisions are queued on a
 * DiffViewDataProvider and fetched with DownloadAll before their downloaded path is looked up.
 * Local data is returned as-is, except that local binaries the diff can't preview become a
 * metadata text file and local symlinks become a target file. Big files are queued on a
 * BigFileDownloader instead. Clear releases the state held by all four helpers.
 */
using System.IO;

using Codice.CM.Common;

using Codice.Client.Common;
using Codice.Client.Common.EventTracking;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewManager
    {
        public Codice.CM.Client.Differences.IBigFileDownloader BigFileDownloader
        {
            get { return mBigFileDownloader; }
        }

        public Codice.CM.Client.Differences.IBigFileChecker BigFileChecker
        {
            get { return mBigFileChecker; }
        }

        internal DiffViewDataProvider DataProvider
        {
            get { return mDataProvider; }
        }

        /// <summary>
        /// With no WorkspaceInfo, IsEditableEntry can only return true for entries whose right side
        /// is local data.
        /// </summary>
        public DiffViewManager(
            BranchResolver brResolver,
            Codice.CM.Client.Differences.IBigFileChecker bigFileChecker,
            IPreviewGeneratorFactory previewGeneratorFactory):
            this(null, brResolver, bigFileChecker, previewGeneratorFactory)
        {
        }

        public DiffViewManager(
            WorkspaceInfo wkInfo,
            BranchResolver brResolver,
            Codice.CM.Client.Differences.IBigFileChecker bigFileChecker,
            IPreviewGeneratorFactory previewGeneratorFactory)
        {
            mWkInfo = wkInfo;
            mRevSpecProvider = new HumanReadableRevSpecGenerator(wkInfo, brResolver);
            mDataProvider = new DiffViewDataProvider();
            mBigFileChecker = bigFileChecker;
            mPreviewGeneratorFactory = previewGeneratorFactory;
            mBigFileDownloader = new BigFileDownloader(mDataProvider);
            mMetadataProvider = new DiffViewLocalBinaryMetadataProvider();
            mLocalSymlinkDataProvider = new DiffViewLocalSynmlinkDataProvider();
        }

        public void Clear()
        {
            mDataProvider.Clear();
            mMetadataProvider.Clear();
            mBigFileDownloader.Clear();
            mLocalSymlinkDataProvider.Clear();
        }

        public bool IsEditableEntry(DiffViewEntry entry, out string pathForEdition)
        {
            return EditableDiffViewEntryCalculator.IsEditableEntry(
                mWkInfo,
                entry,
                out pathForEdition);
        }

        public string GetSymbolicRevInfo(CodeReviewData entryData, string path)
        {
            return mRevSpecProvider.GetSymbolicRevInfo(entryData, path);
        }

        public ChildItem[] GetLocalChildren(string path)
        {
            return mDataProvider.GetLocalChildren(path);
        }

        public ChildItem[] GetChildren(RepositorySpec repSpec, RevisionInfo rev)
        {
            return mDataProvider.GetChildren(repSpec, rev);
        }

        /// <summary>
        /// Both sides are queued before a single DownloadAll, so they are fetched in one batch. The
        /// extension comes from the entry path and is used for both sides.
        /// </summary>
        public void GetEntryRevisionsData(
            DiffViewEntry entry,
            out string leftFile,
            out string rightFile)
        {
            string ext = Path.GetExtension(entry.Path);

            DownloadRevisionData(entry.Left, ext);
            DownloadRevisionData(entry.Right, ext);

            mDataProvider.DownloadAll();

            leftFile = GetRevisionFilePath(entry.Left, entry.Path);
            rightFile = GetRevisionFilePath(entry.Right, entry.Path);
        }

        public string GetLeftRevisionData(DiffViewEntry entry)
        {
            return GetRevisionData(entry.Left, entry.Path);
        }

        public string GetRightRevisionData(DiffViewEntry entry)
        {
            return GetRevisionData(entry.Right, entry.Path);
        }

        public string GetXlinkData(CodeReviewXlinkData entry)
        {
            return mDataProvider.GetXlinkData(entry.XlinkData);
        }

        public string GetRevisionData(CodeReviewData entry, string path)
        {
            DownloadRevisionData(entry, Path.GetExtension(path));

            mDataProvider.DownloadAll();

            return GetRevisionFilePath(entry, path);
        }

        public void AddBigFileEntry(
            Codice.CM.Client.Differences.Graphic.EntryData entry,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path)
        {
            mBigFileDownloader.AddDownloadableFile(
                entry,
                repSpec,
                revInfo,
                Path.GetExtension(path));
        }

        /// <summary>
        /// Delegates to IsDiffBigFile. Local data, sides with no revision and binary types the diff
        /// can't preview are never treated as big files.
        /// </summary>
        public bool IsBigFileEntry(CodeReviewData entryData, string extension)
        {
            if (mBigFileDownloader == null)
                return false;

            return IsDiffBigFile.Check(
                entryData,
                extension,
                mBigFileChecker,
                mPreviewGeneratorFactory);
        }

        /// <summary>
        /// Local data is already on disk, so nothing is queued for it.
        /// </summary>
        void DownloadRevisionData(CodeReviewData entry, string ext)
        {
            if (entry.bLocalData)
                return;

            mDataProvider.DownloadFile(
                mPreviewGeneratorFactory,
                entry.RepositorySpec,
                entry.Revision,
                entry.DataType,
                ext);
        }

        /// <summary>
        /// Sets bIsPurged on the entry as a side effect, which DiffViewReviewDiffInfoFactory and
        /// EditableDiffViewEntryCalculator read later. A purged revision returns the plain path.
        /// Otherwise a remote revision returns its downloaded file, a local unsupported binary
        /// returns a new metadata file, a local symlink returns its data file, and any other local
        /// data returns the path itself.
        /// </summary>
        string GetRevisionFilePath(CodeReviewData entry, string path)
        {
            entry.bIsPurged = mDataProvider.IsPurgedFile(entry.RepositorySpec, entry.Revision);

            if (entry.bIsPurged)
                return path;

            if (!entry.bLocalData)
                return mDataProvider.GetDownloadedFile(entry.RepositorySpec, entry.Revision);

            if (entry.DataType == EnumRevisionType.enBinaryFile &&
                !SupportedImageDiffFormats.IsSupported(path, mPreviewGeneratorFactory))
                return mMetadataProvider.Create(path);

            if (entry.DataType == EnumRevisionType.enSymLink)
                return mLocalSymlinkDataProvider.GetSymlinkDataFile(path);

            return path;
        }

        HumanReadableRevSpecGenerator mRevSpecProvider;
        readonly DiffViewDataProvider mDataProvider;

        readonly DiffViewLocalBinaryMetadataProvider mMetadataProvider;
        readonly DiffViewLocalSynmlinkDataProvider mLocalSymlinkDataProvider;
        readonly BigFileDownloader mBigFileDownloader;

        readonly Codice.CM.Client.Differences.IBigFileChecker mBigFileChecker;
        readonly IPreviewGeneratorFactory mPreviewGeneratorFactory;

        readonly WorkspaceInfo mWkInfo;
    }
}
