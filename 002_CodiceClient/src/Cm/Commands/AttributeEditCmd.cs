/*
 * Replaces the comment of an existing attribute. The attribute spec and the new comment are the
 * two positional arguments. The spec's repository is resolved the same way the create command does
 * it. Then the bare name and the comment go to Attribute.EditComment.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using Attribute = Codice.Client.BaseCommands.Attribute;

namespace Codice.Client.Cm.Commands
{
    internal class AttributeEditCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE_EDIT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE_EDIT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE_EDIT");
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

            // The comment is the second positional argument, not the comment option, and both
            // arguments must be present.
            string attributeName = cla.ReadArgument();
            string comment = cla.ReadArgument();

            if (attributeName == null || comment == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            EditAttributeComment(attributeName, comment, UnityOrgResolver);
            return 0;
        }

        /// <summary>
        /// An unparsable spec goes to ExceptIncorrectSpec. An unresolved repository throws
        /// NO_REP_FOR_CLIENT_SPEC, with a sample spec included in the message.
        /// </summary>
        static void EditAttributeComment(
            string attributeName,
            string comment,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();
            AttributeSpec attrSpec = specGenerator.GenAttributeSpec(
                false, attributeName, unityOrgResolver);

            if (attrSpec == null)
                specGenerator.ExceptIncorrectSpec(attributeName);

            SpecResolver specResolver = new SpecResolver(
                GetCurrentRepository());

            RepositoryInfo repInfo = specResolver.GetRepInfo(attrSpec.repSpec);
            if (repInfo == null)
            {
                throw new CmException("NO_REP_FOR_CLIENT_SPEC", attributeName,
                 "att:status@rep:default@localhost:8084");
            }

            Attribute.EditComment(repInfo, attrSpec.Name, comment, null);
        }
    }
}
