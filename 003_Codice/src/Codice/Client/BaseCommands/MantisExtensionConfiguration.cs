/*
 * Field holder deserialized from the legacy mantisextension.conf file. The initializers supply
 * defaults for absent elements, and ShowBugPHP keeps a {0} format placeholder.
 */
using Codice.Client.IssueTracker;

namespace Codice.Client.BaseCommands
{
    public class MantisExtensionConfiguration
    {
        public string BranchPrefix = "scm";

        public ExtensionWorkingMode WorkingMode = ExtensionWorkingMode.ONLINE;

        public string AttributePrefix = string.Empty;
        public string MantisBaseUrl = string.Empty;
        public string PlasticPHP = "/plastic.php";
        public string ShowBugPHP = "/view.php?id={0}";
        public string Encoding = string.Empty;
    }
}
