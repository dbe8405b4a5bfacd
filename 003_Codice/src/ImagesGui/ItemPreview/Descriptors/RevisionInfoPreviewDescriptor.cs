/*
 * Describes a repository revision that must be fetched before it can be previewed. The constructor
 * replaces the given file source's name with a new GUID in the same folder, keeping the extension,
 * so every descriptor gets its own temp path. PersistFileSourceOnDisk fills that path in one of
 * three ways. A directory revision gets an empty directory. A file whose recorded size is over the
 * limit gets an empty placeholder file. Any other file gets its revision content downloaded from
 * the repository server. Dispose removes what was written, and the properties text reports the
 * revision's name and recorded size rather than those of the temp file.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.LogWrapper;

using ImagesGui.ItemPreview.Readers;

namespace ImagesGui.ItemPreview.Descriptors
{
    public class RevisionInfoPreviewDescriptor : PreviewDescriptor
    {
        public long Size { get { return mSize; } }

        public RevisionInfoPreviewDescriptor(
            string itemName,
            RepId repId,
            long revisionId,
            long size,
            RepositorySpec repSpec,
            string fileSource,
            HashInfo hash,
            bool isDirectory)
            : base(BuildDownloadPath(fileSource), hash, isDirectory)
        {
            mItemName = itemName;
            mRepId = repId;
            mRevisionId = revisionId;
            mSize = size;
            mRepositorySpec = repSpec;

            // Name and size come from the revision, so the GUID file name and the placeholder's
            // zero length never appear. Only name, size and attributes are shown.
            mFilePropertiesReader = new RevisionInfoPropertiesReader(
                mItemName,
                mSize,
                FileProperties.FileName | FileProperties.Size | FileProperties.FileAttributes);
        }

        public override void PersistFileSourceOnDisk(long maxSizeToPersist)
        {
            if (mIsDirectory)
            {
                PersistDummyDirectoryRevision();
                return;
            }

            // For example, a size of 20,000,000 against a limit of 10,000,000 writes an empty
            // placeholder. A size equal to the limit is downloaded.
            if (mSize > maxSizeToPersist)
            {
                mLog.DebugFormat("RevInfo size for item '{0}' is '{1}', greater than limit '{2}'. Won't download.",
                    mItemName, mSize, maxSizeToPersist);

                PersistDummyFileRevision();
                return;
            }

            mLog.DebugFormat("RevInfo size for item '{0}' is '{1}', less than limit '{2}'. Will download.",
                mItemName, mSize, maxSizeToPersist);

            DownloadRevisionToFile();
        }

        public override void Dispose()
        {
            // If a directory descriptor's folder is already gone, the file check below runs and
            // finds nothing to delete.
            if (mIsDirectory && Directory.Exists(mFileSource))
            {
                // The delete is not recursive, which suits the empty directory created for
                // directory revisions.
                Directory.Delete(mFileSource);
                return;
            }

            if (File.Exists(mFileSource))
            {
                File.Delete(mFileSource);
            }
        }

        static string BuildDownloadPath(string filePath)
        {
            string directory = Path.GetDirectoryName(filePath);
            string extension = Path.GetExtension(filePath);

            // For example, "C:\Temp\logo.png" becomes "C:\Temp\<new guid>.png".
            return Path.Combine(directory, Guid.NewGuid().ToString() + extension);
        }

        private void PersistDummyDirectoryRevision()
        {
            // An existing path is left alone, so calling this again does nothing.
            if (mFileSource == null || Directory.Exists(mFileSource))
                return;

            Directory.CreateDirectory(mFileSource);
        }

        private void PersistDummyFileRevision()
        {
            if (mFileSource == null || File.Exists(mFileSource))
                return;

            // The stream returned by File.Create is closed straight away, leaving a zero-length
            // file for the generator to open.
            using (File.Create(mFileSource))
            {
            }
        }

        private void DownloadRevisionToFile()
        {
            // Fetches the revision metadata by repository and revision id from the server named in
            // the spec, then writes the revision's data to the file source.
            RevisionInfo revision = CmConnection.Get().GetItemHandler(
                mRepositorySpec.Server).GetRevisionInfo(mRepId, mRevisionId);

            IBaseCommands command = new BaseCommandsImpl();

            command.GetRevisionDataToFile(mRepositorySpec, revision, mFileSource);
        }

        string mItemName;
        RepId mRepId;
        long mRevisionId;
        long mSize;
        RepositorySpec mRepositorySpec;

        static readonly ILog mLog = LogManager.GetLogger("PreviewDescriptor");
    }
}
