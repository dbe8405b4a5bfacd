/*
 * Flattens a FileInfo result into an API record. The constructor copies its scalar fields and
 * base64-encodes the hash. It adds a nested LockedInfo, XlinkInfo or UnderXlinkInfo block only
 * when the matching flag is set and leaves the others null. A null FileInfo yields an object with
 * every property at its default.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Fileinfo;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Api.Model
{
    public class ApiFileInfo
    {
        public string ClientPath { get; set; }
        public string RelativePath { get; set; }
        public string ServerPath { get; set; }
        public RepositorySpec RepSpec { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public string Owner { get; set; }
        public long RevisionHeadChangeset { get; set; }
        public long RevisionChangeset { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string Changelist { get; set; }
        public LockedInfo Locked { get; set; }
        public UnderXlinkInfo UnderXlink { get; set; }
        public XlinkInfo Xlink { get; set; }

        public ApiFileInfo(FileInfo fileInfo)
        {
            // Null input is accepted: nothing is copied, so strings and nested blocks stay null
            // and numbers stay zero.
            if (fileInfo != null)
            {
                ClientPath = fileInfo.ClientPath;
                RelativePath = fileInfo.RelativePath;
                ServerPath = fileInfo.ServerPath;
                Size = fileInfo.Size;
                // The hash bytes are base64-encoded, so three bytes 0x01 0x02 0x03 become "AQID".
                Hash = Convert.ToBase64String(fileInfo.Hash.Hash);
                Owner = fileInfo.Owner;
                RevisionHeadChangeset = fileInfo.RevisionHeadChangeset;
                RevisionChangeset = fileInfo.RevisionChangeset;
                Status = fileInfo.Status;
                Type = fileInfo.Type;
                Changelist = fileInfo.Changelist;
                RepSpec = fileInfo.RepSpec;

                // LockedInfo is created only for locked files, so a null Locked means the file is
                // not locked.
                if (fileInfo.IsLocked)
                {
                    Locked = new LockedInfo()
                    {
                        LockedBy = fileInfo.LockedBy,
                        LockedWhere = fileInfo.LockedWhere
                    };
                }

                // This block is set when the item itself is an xlink, and UnderXlink below is set
                // when the item lies inside one. The two checks are independent, so both blocks
                // can be filled.
                if (fileInfo.IsXlink)
                {
                    Xlink = new XlinkInfo()
                    {
                        XlinkName = fileInfo.XlinkName,
                        XlinkRelative = fileInfo.XlinkRelative,
                        XlinkTarget = fileInfo.XlinkTarget
                    };
                }

                if (fileInfo.IsUnderXlink)
                {
                    UnderXlink = new UnderXlinkInfo()
                    {
                        UnderXlinkPath = fileInfo.UnderXlinkPath,
                        UnderXlinkRelative = fileInfo.UnderXlinkRelative,
                        UnderXlinkTarget = fileInfo.UnderXlinkTarget,
                        UnderXlinkWritable = fileInfo.UnderXlinkWritable
                    };
                }
            }
        }

        /// <summary>
        /// Names who holds the lock and where.
        /// </summary>
        public class LockedInfo
        {
            public string LockedBy { get; set; }
            public string LockedWhere { get; set; }
        }

        /// <summary>
        /// Describes the xlink an item sits beneath. The two flags are public fields while the
        /// other members are properties.
        /// </summary>
        public class UnderXlinkInfo
        {
            public string UnderXlinkTarget { get; set; }
            public bool UnderXlinkWritable;
            public bool UnderXlinkRelative;
            public string UnderXlinkPath { get; set; }
        }

        /// <summary>
        /// Describes an item that is itself an xlink. As in UnderXlinkInfo, the two flags are
        /// public fields.
        /// </summary>
        public class XlinkInfo
        {
            public string XlinkTarget { get; set; }
            public bool XlinkWritable;
            public bool XlinkRelative;
            public string XlinkName { get; set; }
        }
    }
}
