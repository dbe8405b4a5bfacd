
/*
 * Defines the XML shapes of a changeset and of one item change in log output, with element names
 * set by the XmlSerializer attributes. Dates and the change type are hidden from the serializer
 * and exposed instead as string properties.
 */
using System.Xml.Serialization;
using Codice.CM.Common.Tree;
using static Codice.CM.Common.Merge.Difference;

namespace Codice.Client.BaseCommands.Log
{
    [XmlTypeAttribute(TypeName = "Changeset")]
    public class LogChangesetInfo
    {
        public long ObjId;
        public long ChangesetId;
        public string Branch;
        public string Comment;
        public string Owner;
        public System.Guid GUID;
        public System.Collections.Generic.List<LogChangeInfo> Changes;

        [XmlIgnore]
        public System.DateTime Date;

        /// <summary>
        /// The date is written through XmlOutputSerializer.DateToString. The empty setter exists
        /// because XmlSerializer only handles read/write properties, so any date read back from XML
        /// is discarded.
        /// </summary>
        [XmlElement("Date")]
        public string XmlDate
        {
            get { return XmlOutputSerializer.DateToString(Date); }
            set { }
        }

        public LogChangesetInfo() { }
    }

    [XmlTypeAttribute(TypeName = "Item")]
    public class LogChangeInfo
    {
        /// <summary>
        /// A value of -1 marks an id that was not set.
        /// </summary>
        public long RevId = -1;
        public long ParentRevId = -1;
        public long SrcParentItemId = -1;
        public long DstParentItemId = -1;
        public string Branch;
        public string RevNo;
        public string Owner;
        public string SrcCmPath;
        public string DstCmPath;

        [XmlIgnore]
        public System.DateTime Date;

        [XmlElement("Date")]
        public string XmlDate
        {
            get { return XmlOutputSerializer.DateToString(Date); }
            set { }
        }

        [XmlIgnore]
        public Codice.CM.Common.Merge.Difference.DiffNodeStatus Type;

        /// <summary>
        /// Writes the four known statuses by name and any other status as Unknown. As with XmlDate,
        /// the setter ignores its input.
        /// </summary>
        [XmlElement("Type")]
        public string XmlType
        {
            get
            {
                switch (Type)
                {
                    case DiffNodeStatus.Added: return "Added";
                    case DiffNodeStatus.Changed: return "Changed";
                    case DiffNodeStatus.Deleted: return "Deleted";
                    case DiffNodeStatus.Moved: return "Moved";
                    default: return "Unknown";
                }
            }
            set { }
        }

        public LogChangeInfo() { }
    }
}
