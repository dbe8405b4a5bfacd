/*
 * Creates an attribute from the spec given as the first argument, with the comment taken from the
 * shared comment option. The spec is parsed into an AttributeSpec and its repository is resolved
 * into a RepositoryInfo. The attribute is then created there under the spec's name.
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
    internal class AttributeCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE_CREATE");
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

            // Only one positional argument is read here.
            string attributeName = cla.ReadArgument();
            if (attributeName == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            CreateAttribute(
                attributeName,
                GetComment(cla),
                UnityOrgResolver);

            return 0;
        }

        /// <summary>
        /// A spec that cannot be parsed goes to ExceptIncorrectSpec. A spec whose repository cannot
        /// be resolved throws NO_REP_FOR_CLIENT_SPEC, with a sample spec included in the message.
        /// </summary>
        static void CreateAttribute(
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

            // Only the bare name is passed on; the spec's repository part has already become
            // repInfo.
            Attribute.Create(repInfo, attrSpec.Name, comment);
        }
    }
}
