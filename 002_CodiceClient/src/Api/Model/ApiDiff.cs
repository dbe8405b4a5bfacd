/*
 * Turns one client-side difference into an API record. The constructor reads the status, path and
 * file-system protection of the wrapped difference, then takes one of two paths. An xlink change
 * fills Xlink, BaseXlink and a repository built from the mount's spec. Any other difference fills
 * the revision id, size, base64 hash, time, owner and repository, and for moves also the source
 * path, revision and hash. Merges starts null and is created on the first AddMerge call.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;

namespace Codice.Client.Api.Model
{
    public class ApiDiff
    {
        /// <summary>
        /// Any mount path other than this root value marks the item as lying under an xlink.
        /// </summary>
        const string ROOT_MOUNT_PATH = "/";

        public string Status { get; set; }
        public string Path { get; set; }
        public string SrcPath { get; set; }
        public long? RevisionId{ get; set; }
        public long? SrcRevisionId { get; set; }
        public bool IsDirectory { get; set; }
        public long? Size { get; set; }
        public string Hash { get; set; }
        public string SrcHash { get; set; }
        public bool IsUnderXlink { get; set; }
        public ApiXlink Xlink { get; set; }
        public ApiXlink BaseXlink { get; set; }
        public List<ApiMerge> Merges { get; set; }
        public bool IsItemFSProtectionChanged { get; set; }
        public string ItemFileSystemProtection { get; set; }
        public string BaseItemFileSystemProtection { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public ApiOwner CreatedBy { get; set; }
        public ApiRepository Repository { get; set; }

        public ApiDiff() { }

        public ApiDiff(ClientDiff diff)
        {
            Status = diff.Diff.Status.ToString();
            Path = diff.Diff.Path;
            IsDirectory = diff.Diff.IsDirectory;
            IsUnderXlink = diff.Mount.MountPath != ROOT_MOUNT_PATH;

            // The protection is rendered as a permissions string by FSProtectionConverter.
            ItemFileSystemProtection = FSProtectionConverter
                .GetUnixPermissionsString(diff.Diff.ItemFSProtection);

            IsItemFSProtectionChanged = diff.Diff.IsItemFSProtectionChanged;
            // The base protection is filled only when the protection changed; otherwise it stays
            // null.
            if (IsItemFSProtectionChanged)  
                BaseItemFileSystemProtection = FSProtectionConverter
                    .GetUnixPermissionsString(diff.Diff.BaseItemFSProtection);

            // Xlink changes skip the revision fields, leaving RevisionId, Size, Hash, ModifiedTime
            // and CreatedBy null.
            if (diff.Diff is DiffXlinkChanged)
            {
                ProcessXlinkDiff(diff.Mount.RepSpec, (DiffXlinkChanged)diff.Diff);
            }
            else
            {
                RevisionId = diff.Diff.RevInfo.Id;
                Size = diff.Diff.RevInfo.Size;
                // The raw hash bytes are base64-encoded; for example, bytes 0x01 0x02 0x03 give
                // "AQID".
                Hash = Convert.ToBase64String(diff.Diff.RevInfo.Hash.Hash);
                ModifiedTime = diff.Diff.RevInfo.UtcTimeStamp;
                CreatedBy = new ApiOwner(diff.Diff.RevInfo.Owner);
                Repository = BuildRepository(diff.Diff.RevInfo.RepId, diff.Mount.RepSpec);

                // A Moved status must come with a DiffMoved instance, because the cast below
                // depends on it.
                if (diff.Diff.Status == DiffNodeStatus.Moved)
                {
                    DiffMoved diffMoved = (DiffMoved)diff.Diff;
                    SrcPath = diffMoved.SrcPath;
                    SrcRevisionId = diffMoved.SrcRevInfo.Id;
                    SrcHash = Convert.ToBase64String(diffMoved.SrcRevInfo.Hash.Hash);
                }
            }
        }

        /// <summary>
        /// The list is created lazily, so Merges stays null until the first merge is added.
        /// </summary>
        public void AddMerge(ApiMerge merge)
        {
            if (Merges == null)
                Merges = new List<ApiMerge>();

            Merges.Add(merge);
        }

        /// <summary>
        /// The repository here comes from the parent mount's spec and carries no RepId. BaseXlink
        /// stays null when the difference has no base xlink.
        /// </summary>
        void ProcessXlinkDiff(RepositorySpec parentRepSpec, DiffXlinkChanged diffXlinkChanged)
        {
            Repository = new ApiRepository()
            {
                Name = parentRepSpec.Name,
                Server = parentRepSpec.Server
            };

            Xlink = new ApiXlink()
            {
                ChangesetGuid = diffXlinkChanged.Xlink.ChangesetGuid,
                Repository = diffXlinkChanged.Xlink.RepSpec.Name,
                Server = diffXlinkChanged.Xlink.RepSpec.Server,
            };

            if (diffXlinkChanged.BaseXlink == null)
                return;

            BaseXlink = new ApiXlink()
            {
                ChangesetGuid = diffXlinkChanged.BaseXlink.ChangesetGuid,
                Repository = diffXlinkChanged.BaseXlink.RepSpec.Name,
                Server = diffXlinkChanged.BaseXlink.RepSpec.Server,
            };
        }

        /// <summary>
        /// Unlike the xlink path, this repository also carries the revision's RepId.
        /// </summary>
        ApiRepository BuildRepository(RepId repId, RepositorySpec repSpec)
        {
            return new ApiRepository()
            {
                RepId = repId,
                Name = repSpec.Name,
                Server = repSpec.Server
            };
        }
    }
}
