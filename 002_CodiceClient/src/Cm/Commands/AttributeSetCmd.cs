/*
 * Sets an attribute value on an object. The first two positional arguments go to Attribute.Set
 * unparsed. The value comes either from a third argument or from the file named by
 * --valuecontents, and ReadAttributeValue requires exactly one of the two.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using Attribute = Codice.Client.BaseCommands.Attribute;

namespace Codice.Client.Cm.Commands
{
    internal class AttributeSetCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE_SET");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE_SET");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE_SET");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Wildcard expansion is switched off before any argument is read.
            cla.DontExpandWildcards();

            string[] incorrectOption = new string[] { "--valuecontents" };
            string error;
            if (!CheckCommandOptions.Check(cla, incorrectOption, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string repSpec = cla.ReadArgument();
            if (repSpec == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string attrSpec = cla.ReadArgument();
            if (attrSpec == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string value = ReadAttributeValue(cla);
            if (value == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            Attribute.Set(GetCurrentRepository(), repSpec, attrSpec, value, UnityOrgResolver);
            return 0;
        }

        /// <summary>
        /// Returns null, which Execute turns into usage, when both sources or neither is given; an
        /// empty argument counts as absent. A value file must exist and be at most 5000 bytes: a
        /// 5000-byte file passes, while 5001 bytes throws ERROR_ATTR_VALUE_FILE_TOO_LONG. The
        /// file's whole text is returned.
        /// </summary>
        static string ReadAttributeValue(CommandLineArguments cla)
        {
            string strValueContentsFile = cla["--valuecontents"];
            // The positional value is read even when the file option is set, so that supplying
            // both can be detected.
            string strValue = cla.ReadArgument();

            if (!string.IsNullOrEmpty(strValueContentsFile) &&
                !string.IsNullOrEmpty(strValue))
                return null;

            if (!string.IsNullOrEmpty(strValueContentsFile))
            {
                if (!File.Exists(strValueContentsFile))
                {
                    throw new CmClientException(
                        "ERROR_ATTR_VALUE_FILE_NOT_FOUND", strValueContentsFile);
                }

                if (new FileInfo(strValueContentsFile).Length > 5000)
                {
                    throw new CmClientException(
                        "ERROR_ATTR_VALUE_FILE_TOO_LONG",
                        strValueContentsFile,
                        5000);
                }

                return File.ReadAllText(strValueContentsFile);
            }

            return strValue;
        }
    }
}
