/*
 * One name/value pair, serialized as two XML attributes of its element.
 */
using System;
using System.Xml.Serialization;

namespace Codice.Client.Common
{
    [Serializable]
    public class TriggerVariable
    {
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string value;
    }
}
