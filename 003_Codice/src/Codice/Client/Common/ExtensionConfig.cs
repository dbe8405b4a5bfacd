/*
 * Maps one Extension XML element: AssemblyFile as an attribute, SourceCodeFile as a child element.
 */
using System.Xml.Serialization;

namespace Codice.Client.Common
{
    [XmlType("Extension")]
    public class ExtensionConfig
    {
        [XmlAttribute]
        public string AssemblyFile;
        public string SourceCodeFile;
    }
}
