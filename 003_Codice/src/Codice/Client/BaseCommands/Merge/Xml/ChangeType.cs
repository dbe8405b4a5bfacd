/*
 * Four change kinds with values 0 to 3; XmlSerializer writes and reads each one as the XmlEnum
 * text shown.
 */
using System.Xml.Serialization;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public enum ChangeType
    {
        [XmlEnum("Added")]
        Added = 0,

        [XmlEnum("Deleted")]
        Deleted = 1,

        [XmlEnum("Moved")]
        Moved = 2,

        [XmlEnum("Changed")]
        Changed = 3,
    }
}
