/*
 * Renames an attribute. The old and new names are the two positional arguments; if either is
 * missing, usage is printed and 1 is returned.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using Attribute = Codice.Client.BaseCommands.Attribute;

namespace Codice.Client.Cm.Commands
{
    internal class AttributeRenameCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE_RENAME");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE_RENAME");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE_RENAME");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string oldName = cla.ReadArgument();
            string newName = cla.ReadArgument();

            if (oldName == null || newName == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // No spec is parsed here: both names go to Attribute.Rename as typed, together with
            // the current repository and the org resolver.
            Attribute.Rename(GetCurrentRepository(), oldName, newName, UnityOrgResolver);

            return 0;
        }
    }
}
