/*
 * Turns a pending workspace change into a preview descriptor, or into null when there is nothing
 * to preview. A deleted change is described by its repository revision so that its content can be
 * downloaded to a temp file. Any other change points at its workspace path. It is keyed by a hash
 * of the local file when the file exists, and otherwise by the revision hash.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Utils;

namespace ImagesGui.ItemPreview.Descriptors
{
    public static class ChangeInfoDescriptor
    {
        public static PreviewDescriptor FromChangeInfo(
            ChangeInfo change)
        {
            if (change == null)
                return null;

            // Deleted and locally deleted items have no workspace file to read, so they are
            // previewed from the repository revision.
            if (change.ChangeTypes.ContainsAny(
                 ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                return FromRevisionInfo(change);
            }

            HashInfo diskHashInfo = GetHash(change);

            return new PreviewDescriptor(
                change.GetFullPath(), diskHashInfo, change.IsDirectory);
        }

        static PreviewDescriptor FromRevisionInfo(
            ChangeInfo change)
        {
            // Without revision info or a content hash there is nothing to download, and the caller
            // gets no descriptor.
            if (change.RevInfo == null)
                return null;

            if (change.RevInfo.Hash.IsEmpty)
                return null;

            string name = System.IO.Path.GetFileName(change.GetFullPath());

            return new RevisionInfoPreviewDescriptor(
                name,
                change.RevInfo.RepId,
                change.RevInfo.Id,
                change.RevInfo.Size,
                change.RepositorySpec,
                TmpFileName.GenerateTmpFileName(name),
                change.RevInfo.Hash,
                change.IsDirectory);
        }

        static HashInfo GetHash(ChangeInfo change)
        {
            // Directories get an empty hash, so PreviewDescriptor equality compares them by path.
            if (change.IsDirectory)
                return HashInfo.Empty;

            string fullPath = change.GetFullPath();

            if (System.IO.File.Exists(fullPath))
            {
                // The hash is SHA-1 under a FIPS-compliant configuration and MD5 otherwise. It is
                // computed from the path, write time and length, not from the file contents.
                return DiskHash.GetDiskHash(fullPath,
                    ClientConfig.IsFIPSCompliant() ?
                    HashAlgorithmType.Sha1 : HashAlgorithmType.Md5);
            }

            // The file is missing from disk, so the revision hash is used, or an empty hash when
            // there is no revision info.
            return change.RevInfo?.Hash ?? HashInfo.Empty;
        }
    }
}
