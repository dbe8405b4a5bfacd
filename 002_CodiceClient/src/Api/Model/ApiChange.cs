/*
 * Shapes a pending workspace change for API output. ApiChange's constructor takes a ChangeInfo and
 * the WorkspaceInfo whose client path turns local paths into server paths. It maps the change
 * types to short codes and always copies local file data, and copies revision data when present.
 * Xlink changes also get an ApiXlinkMount built from the client xlink and its mount.
 * UndoChangesData carries a list of paths, and the other small types are plain carriers.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.BaseCommands.Fileinfo;
using Codice.CM.Common;

namespace Codice.Client.Api.Model
{
    public class UndoChangesData
    {
        public string[] Paths { get; set; }
    }

    public class ApiLocalInfo
    {
        public DateTime ModifiedTime { get; set; }
        public long Size { get; set; }
        public bool IsMissing { get; set; }
    }

    public class ApiXlinkMount
    {
        public string Name { get; set; }
        public string MountPoint { get; set; }
        public Guid Guid { get; set; }
        public bool IsWritable { get; set; }
        public ApiRepository Repository { get; set; }
    }

    public class ApiChange
    {
        public string[] Changes { get; set; }
        public string Path { get; set; }
        public string OldPath { get; set; }
        public string ServerPath { get; set; }
        public string OldServerPath { get; set; }
        public bool IsXlink { get; set; }
        public ApiXlinkMount XlinkMount { get; set; }
        public ApiLocalInfo LocalInfo { get; set; }
        public ApiRevision RevisionInfo { get; set; }

        public ApiChange() {}

        public ApiChange(ChangeInfo changeInfo, WorkspaceInfo wkInfo)
        {
            Path = changeInfo.GetFullPath();
            // An empty old path becomes null, so OldServerPath below is computed only when there
            // is a real old path.
            OldPath = string.IsNullOrEmpty(changeInfo.OldPath) ? null : changeInfo.OldPath;
            // The server path comes from the workspace root and the full local path.
            ServerPath = BaseServices.GetItemServerPath(wkInfo.ClientPath, Path);

            OldServerPath = OldPath != null ?
                BaseServices.GetItemServerPath(wkInfo.ClientPath, OldPath) :
                null;

            Changes = WorkspaceStatusConstants.GetShortTypesArray(changeInfo.ChangeTypes);
            IsXlink = changeInfo.IsXlink;
            XlinkMount = GetXlinkMount(changeInfo);

            // LocalInfo is always built, so changeInfo.LocalInfo must not be null here.
            LocalInfo = new ApiLocalInfo()
            {
                ModifiedTime = changeInfo.LocalInfo.LastModifiedUtc,
                Size = changeInfo.LocalInfo.Size,
                IsMissing = changeInfo.LocalInfo.IsMissing
            };

            // RevisionInfo stays null when the change carries no revision data.
            if (changeInfo.RevInfo != null)
                RevisionInfo = new ApiRevision(changeInfo.RevInfo);
        }

        /// <summary>
        /// Returns null for non-xlink changes. Otherwise the nested repository has only the name
        /// and server from the xlink's repository spec, and Guid keeps Guid.Empty because it is
        /// never set.
        /// </summary>
        private ApiXlinkMount GetXlinkMount(ChangeInfo changeInfo)
        {
            if (!changeInfo.IsXlink)
                return null;

            ClientXlink xlink = changeInfo.ClientXLink;

            return new ApiXlinkMount()
            {
                Name = xlink.Name,
                MountPoint = changeInfo.Mount.MountPath,
                IsWritable = xlink.Writable,
                Repository = new ApiRepository()
                {
                    Name = xlink.RepSpec.Name,
                    Server = xlink.RepSpec.Server
                }
            };
        }
    }
}
