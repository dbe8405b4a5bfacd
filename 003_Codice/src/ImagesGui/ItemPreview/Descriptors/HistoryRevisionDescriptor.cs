/*
 * Builds a download-based preview descriptor for a revision chosen from an item's history. A file
 * revision without a hash yields null. A directory revision is accepted and gets an empty hash.
 */
using System.IO;

using Codice.CM.Common;

namespace ImagesGui.ItemPreview.Descriptors
{
    public static class HistoryRevisionDescriptor
    {
        public static PreviewDescriptor FromHistoryRevision(
            RepositorySpec repSpec, string path, HistoryRevision revision)
        {
            if (revision == null)
                return null;

            bool isDirectory = revision.Type == EnumRevisionType.enDirectory;

            // Directories pass this check even when their hash is empty.
            if (revision.Hash.IsEmpty && !isDirectory)
                return null;

            string tmpFileName = GetTmpFileNameBasedOnRevisionName(path, revision, isDirectory);

            return new RevisionInfoPreviewDescriptor(
                GetSymbolicName(path, revision),
                revision.RepId,
                revision.Id,
                revision.Size,
                repSpec,
                tmpFileName,
                GetHash(revision),
                isDirectory);
        }

        static string GetTmpFileNameBasedOnRevisionName(
            string path, HistoryRevision revision, bool bIsDirectory)
        {
            // For example, path "img/logo.png" at changeset 42 gives "logo.png#42.png" in the temp
            // folder. RevisionInfoPreviewDescriptor keeps only that folder and the ".png"
            // extension and picks a GUID name.
            string fileName = System.IO.Path.GetFileName(path) + "#" + revision.ChangeSet.ToString(); //IPA don't localize

            fileName += System.IO.Path.GetExtension(path);

            return System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), fileName);
        }

        static string GetSymbolicName(string path, HistoryRevision revision)
        {
            // For example, "logo.png@42". This name is what the properties text shows.
            return System.IO.Path.GetFileName(path) + "@" + revision.ChangeSet.ToString(); //IPA don't localize
        }

        static HashInfo GetHash(HistoryRevision revision)
        {
            // Directory revisions carry no content hash, so descriptor equality compares their
            // file source instead.
            return (revision.Type == EnumRevisionType.enDirectory) ?
                HashInfo.Empty : revision.Hash;
        }
    }
}
