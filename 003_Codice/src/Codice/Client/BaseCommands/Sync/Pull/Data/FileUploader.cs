/*
 * Uploads new data items as one batch. It builds an uploader for the repository, sends each item's
 * disk file under its preassigned id, then flushes and copies each returned hash back onto the
 * matching item.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal static class FileUploader
    {
        internal static void UploadData(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            IList<GitPullerNewDataCheckinData> newData)
        {
            Codice.Client.BaseCommands.FileUploader uploader =
                Codice.Client.BaseCommands.FileUploader.BuildBasicUploader(
                    repInfo, hashAlgorithmType);

            UploadData(newData, uploader);

            List<HashInfo> hashes = uploader.Flush();
            FillHashes(newData, hashes);
        }

        static void UploadData(
            IList<GitPullerNewDataCheckinData> newData,
            Codice.Client.BaseCommands.FileUploader uploader)
        {
            for (int i = 0; i < newData.Count; i++)
            {
                GitPullerNewDataCheckinData  data = newData[i];

                // Symlink files are converted in place by SymlinkConverter, which also writes the
                // new size into data.Size before the upload reads it.
                if (data.Type == EnumRevisionType.enSymLink)
                    SymlinkConverter.ConvertEncodingFromAsciiToUnicode(data.DiskPath, out data.Size);

                uploader.UploadFile(
                    data.DiskPath, data.Size,
                    data.NewId,
                    EnumRevisionType.enTextFile,
                    data.Hash.IsEmpty);
            }
        }

        static void FillHashes(
            IList<GitPullerNewDataCheckinData> newData,
            IList<HashInfo> hashes)
        {
            for (int i = 0; i < newData.Count; i++)
            {
                // Hashes are matched to items by position, so Flush must return one hash per
                // uploaded item in upload order. An empty hash leaves the item's existing hash
                // untouched.
                if (!hashes[i].IsEmpty)
                    newData[i].Hash = hashes[i];
            }
        }
    }
}
