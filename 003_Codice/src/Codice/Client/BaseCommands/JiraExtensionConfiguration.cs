/*
 * Plain field holders for the legacy XML configuration that XmlSerializer fills. The initializers
 * are the defaults kept when an element is absent, and each Map takes its values from the from and
 * to attributes.
 */
using System.Xml.Serialization;

using Codice.Client.IssueTracker;

namespace Codice.Client.BaseCommands
{
    public class JiraExtensionConfiguration
    {
        public string BranchPrefix = "scm";

        public ExtensionWorkingMode WorkingMode = ExtensionWorkingMode.ONLINE;

        public string AttributePrefix = string.Empty;
        public string HttpUrl = string.Empty;
        public string User = string.Empty;
        public string Password = string.Empty;
        public string ProjectKey = string.Empty;
        public string CustomFieldId = string.Empty;
        public bool UseLdapCredentialsIfAvailable = false;
        public string RestUrl = "/rest/api/2/";
        public string SoapUrl = "/rpc/soap/jirasoapservice-v2";
        public string TaskUrl = "/browse/";

        /// <summary>
        /// GetFormattedMapping turns a null array into an empty mapping string.
        /// </summary>
        public Map[] FieldMappings;
    }

    public class Map
    {
        [XmlAttribute("from")]
        public string From;

        [XmlAttribute("to")]
        public string To;
    }
}
