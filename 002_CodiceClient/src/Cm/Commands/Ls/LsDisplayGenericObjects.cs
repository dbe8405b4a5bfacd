/*
 * Holds the all-string rows that LsDisplay formats or serialises; XmlSerializer writes the list as
 * an LsResults element of LsItem entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Codice.Client.Cm.Commands.Ls
{
    [XmlTypeAttribute(TypeName = "LsResults")]
    public class LsDisplayGenericObjects
    {
        public List<LsDisplayGenericObject> LsItems = new List<LsDisplayGenericObject>();
    }

    [XmlTypeAttribute(TypeName = "LsItem")]
    public class LsDisplayGenericObject
    {
        public string Status;
        public string Name;
        public string CurrentPath;
        public string WkPath;
        public string Type;

        /// <summary>
        /// Location and NewLocation are used for text output only and kept out of XML; Location is
        /// padded before text output.
        /// </summary>
        [XmlIgnore]
        public string Location;
        public string Chmod;

        [XmlIgnore]
        public string NewLocation;

        [XmlIgnore]
        public System.DateTime Date;

        /// <summary>
        /// XmlSerializer only writes public read/write members, so XmlDate needs a setter even
        /// though it drops incoming values; Date itself is excluded and emitted through this
        /// string.
        /// </summary>
        [XmlElement("Date")]
        public string XmlDate
        {
            get
            {
                return BaseCommands.XmlOutputSerializer.DateToString(Date);
            }
            set
            {
            }
        }

        /// <summary>
        /// Fields from here on default to empty, so items that never set them print blank rather
        /// than null.
        /// </summary>
        public string Size = string.Empty;
        public string FormattedSize = string.Empty;
        public string Changeset = string.Empty;
        public string Repository = string.Empty;
        public string Owner = string.Empty;
        public string Checkout = string.Empty;
        public string BrId = string.Empty;
        public string RevId = string.Empty;
        public string ParentRevId = string.Empty;
        public string ItemId = string.Empty;
        public string RepId = string.Empty;
        public string Server = string.Empty;
        public string SymlinkTarget = string.Empty;
        public string Hash = string.Empty;

        public string HashAlgorithm = string.Empty;

        public string Branch = string.Empty;
        public string Guid = string.Empty;
        public string ItemGuid = string.Empty;
    }
}
