/*
 * Describes a moved item for the XML report, with source and destination paths and with metadata
 * taken from the destination revision.
 */
using System.Xml.Serialization;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public class MovedMergeItem
    {
        public ItemType ItemType;
        public string SrcPath;
        public string DstPath;

        public long Size;
        public string User;
        public string Date;

        internal MovedMergeItem()
        {
        }

        public MovedMergeItem(
            string srcPath,
            string dstPath,
            string server,
            RevisionInfo dstRevInfo)
        {
            // dstRevInfo is read directly below, so it must not be null, even though GetItemTyoe
            // would map null to Xlink.
            ItemType = GetFromRevInfo.GetItemTyoe(dstRevInfo);
            SrcPath = srcPath;
            DstPath = dstPath;

            Size = dstRevInfo.Size;
            User = GetFromRevInfo.GetOwner(server, dstRevInfo);
            Date = XmlOutputSerializer.DateToString(dstRevInfo.LocalTimeStamp);
        }

        /// <summary>
        /// Size is written only for files; owner and date are written for every item kind.
        /// </summary>
        public bool ShouldSerializeSize()
        {
            return ItemType == ItemType.File;
        }
    }
}
