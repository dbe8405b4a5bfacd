/*
 * Four item kinds with values 0 to 3; XmlSerializer writes Directory as "Dir", so the XML text
 * differs from the member name.
 */
using System.Xml.Serialization;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public enum ItemType
    {
        [XmlEnum("Dir")]
        Directory = 0,

        [XmlEnum("File")]
        File = 1,

        [XmlEnum("Symlink")]
        Symlink = 2,

        [XmlEnum("Xlink")]
        Xlink = 3,
    }
}
