/*
 * Describes one merged item for the XML report. Xlinks, recognized by a null revision info, carry
 * only their path and repository spec. Other items carry owner and date, and files also carry
 * their size. The ShouldSerialize methods apply that split when XmlSerializer writes the item.
 */
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public class MergeItem
    {
        public ItemType ItemType;
        public string Path;

        public long Size;
        public string User;
        public string Date;

        [XmlIgnore]
        public RepositorySpec Spec;

        internal MergeItem()
        {
        }

        public static MergeItem BuildForFile(
            string path, string server, RevisionInfo revInfo)
        {
            // BuildForFile expects a non-null revInfo. Passing null would classify the item as an
            // xlink with no spec.
            return new MergeItem(path, server, revInfo, null);
        }

        public static MergeItem BuildForXlink(
            string path, RepositorySpec repSpec)
        {
            return new MergeItem(path, null, null, repSpec);
        }

        MergeItem(
            string path,
            string server,
            RevisionInfo revInfo,
            RepositorySpec spec)
        {
            ItemType = GetFromRevInfo.GetItemTyoe(revInfo);
            Path = path;

            // Xlinks stop here because there is no revision to read size, owner or date from.
            if (ItemType == ItemType.Xlink)
            {
                Spec = spec;
                return;
            }

            Size = revInfo.Size;
            User = GetFromRevInfo.GetOwner(server, revInfo);
            Date = XmlOutputSerializer.DateToString(revInfo.LocalTimeStamp);
        }

        public bool ShouldSerializeSize()
        {
            return ItemType == ItemType.File;
        }

        public bool ShouldSerializeUser()
        {
            return ItemType != ItemType.Xlink;
        }

        public bool ShouldSerializeDate()
        {
            return ItemType != ItemType.Xlink;
        }

        public bool ShouldSerializeSpecForDisplay()
        {
            return ItemType == ItemType.Xlink;
        }

        /// <summary>
        /// Spec itself is ignored by XmlSerializer; this property is written as the Spec element
        /// instead, with the server converted to its display form. On deserialization the setter
        /// stores the value straight into Spec.
        /// </summary>
        [XmlElement("Spec")]
        public RepositorySpec SpecForDisplay
        {
            get
            {
                return Spec == null ? null : RepositorySpec.BuildFromNameAndResolvedServer(
                    Spec.Name, ResolveServer.ToDisplayString(Spec.Server));
            }
            set
            {
                Spec = value;
            }
        }
    }
}
