/*
 * Deletes each attribute named in the arguments from the current repository, with one
 * Attribute.Delete call per name. At least one name is required; with none, usage is printed and 1
 * is returned.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using Attribute = Codice.Client.BaseCommands.Attribute;

namespace Codice.Client.Cm.Commands
{
    internal class AttributeDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE_DELETE");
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

            RepositoryInfo repInfo = GetCurrentRepository();

            int deleted = 0;
            string attributeName;

            // Names are deleted in order. An exception from one call stops the loop, leaving
            // earlier deletions done and later names untouched.
            while ((attributeName = cla.ReadArgument()) != null)
            {
                Attribute.Delete(repInfo, attributeName, UnityOrgResolver);
                deleted++;
            }

            if (deleted > 0)
                return 0;

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }
    }
}
