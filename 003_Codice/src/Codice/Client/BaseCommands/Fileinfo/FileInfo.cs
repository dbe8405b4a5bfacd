using System;
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.Utils;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Fileinfo
{
    // The order of properties defines the serialization order. Do not change this order.
    public class FileInfo
    {
        //client path
        public string ClientPath = string.Empty;

        //the path of the file relative to the root of the workspace
        public string RelativePath = string.Empty;

        //path at server
        public string ServerPath = string.Empty;

        //reposity spec of the item
        [XmlIgnore]
        public RepositorySpec RepSpec;

        //file size
        public long Size = 0;

        //file hash
        [XmlIgnore]
        public HashInfo Hash = HashInfo.Empty;

        /// <summary>
        /// The hash is serialized as Base64. On reading, a 16-byte value is taken as MD5 and any
        /// other length as SHA-1, and an empty string gives HashInfo.Empty.
        /// </summary>
        [XmlElement("Hash")]
        public string HashForDisplay
        {
            get { return Convert.ToBase64String(Hash.Hash); }
            set
            {
                if (String.IsNullOrEmpty(value)) {
                    Hash = HashInfo.Empty;
                    return;
                }

                byte[] hash = Convert.FromBase64String(value);

                HashAlgorithmType algoType =
                    hash.Length == 16 ? HashAlgorithmType.Md5 : HashAlgorithmType.Sha1;

                Hash = new HashInfo(algoType, hash);
            }
        }

        //owner
        public string Owner = string.Empty;

        //revision (always the tip unless -N is passed)
        public long RevisionHeadChangeset = -1;

        //revision of the workspace
        public long RevisionChangeset = -1;

        //workspace status (CheckedOut, Changed, Private)
        public string Status = string.Empty;

        //type of item (file, directory, xlink)
        public string Type = string.Empty;

        //changelist
        public string Changelist = string.Empty;

        //lock status
        public string LockStatus = string.Empty;

        /// <summary>
        /// This is the serialized form of RepSpec, which is ignored directly. Reading it parses the
        /// display string back through SpecGenerator.
        /// </summary>
        [XmlElement("RepSpec")] //backwards compatibility
        public string RepSpecForDisplay
        {
            get
            {
                return RepSpec != null ? RepSpec.ToDisplayString() : string.Empty;
            }
            set
            {
                SpecGenerator specGen = new SpecGenerator();
                RepSpec = specGen.GenRepositorySpec(false, value, null);
            }
        }

        //who owns the lock
        public string LockedBy = string.Empty;

        //who else owns the lock
        public string RetainedBy = string.Empty;

        //where is the lock owned
        public string LockedWhere = string.Empty;

        //xlink target internal representation
        public string UnderXlinkTarget = string.Empty;

        //path relative to the xlink entry under
        public string UnderXlinkPath = string.Empty;

        //xlink target internal representation
        public string XlinkTarget = string.Empty;

        //name of the xlink
        public string XlinkName = string.Empty;

        //is the file locked?
        public bool IsLocked = false;

        //is the file under an xlink?
        public bool IsUnderXlink = false;

        //is the file under an xlink that is a writable link?
        public bool UnderXlinkWritable = false;

        //is the file under an xlink that is using relative paths?
        public bool UnderXlinkRelative = false;

        //is the file itself an xlink?
        public bool IsXlink = false;

        //is the file itself a writable xlink?
        public bool XlinkWritable = false;

        //is the file itself a xlink relative?
        public bool XlinkRelative = false;

        /// <summary>
        /// The workspace node is only for use inside the process. NonSerialized means it is not
        /// written by serializers that honour that attribute.
        /// </summary>
        [NonSerialized]
        internal WorkspaceTreeNode WkTreeNode;
    }
}
