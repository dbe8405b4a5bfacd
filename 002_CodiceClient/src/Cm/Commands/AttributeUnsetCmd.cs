/*
 * Removes an attribute from an object. The two positional arguments go to Attribute.Unset along
 * with the current repository; if either is missing, usage is printed and 1 is returned.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using Attribute = Codice.Client.BaseCommands.Attribute;

namespace Codice.Client.Cm.Commands
{
    internal class AttributeUnsetCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE_UNSET");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE_UNSET");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE_UNSET");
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

            // First argument is the attribute spec, second the object to unset the attribute on.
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

            // Both strings reach Attribute.Unset exactly as typed; this command neither parses nor
            // checks a spec.
            Attribute.Unset(GetCurrentRepository(), repSpec, attrSpec, UnityOrgResolver);
            return 0;
        }
    }
}
