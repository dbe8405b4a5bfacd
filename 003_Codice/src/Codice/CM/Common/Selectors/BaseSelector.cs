/*
 * Base of every selector type; its name is written as an XML attribute.
 */
using System.Xml.Serialization;

namespace Codice.CM.Common.Selectors
{
    public class BaseSelector
    {
        [XmlAttribute]
        public string name;
    }
}
