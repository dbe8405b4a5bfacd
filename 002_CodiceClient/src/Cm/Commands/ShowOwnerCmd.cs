/*
 * Reports the owner of each object spec given as a positional argument, resolved against the
 * current repository. Each argument is parsed, looked up and printed independently. A bad spec, an
 * unknown object or a missing owner reports an error and moves on to the next argument. An unknown
 * repository in a repository object spec throws and ends the command.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShowOwnerCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHOWOWNER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHOWOWNER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHOWOWNER");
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

            string argument;
            SpecGenerator specGenerator = new SpecGenerator();
            while ((argument = cla.ReadArgument()) != null)
            {
                ObjectSpec objectSpec = specGenerator.GetObjectSpec(
                    argument, UnityOrgResolver);
                if (objectSpec == null)
                {
                    notifier.NotifyError(
                        specGenerator.GetIncorrectSpecError(argument));
                    continue;
                }

                // For repository object specs the repository is checked first, so a missing one
                // raises NO_REP_FOR_CLIENT_SPEC with the argument and a sample spec instead of the
                // generic incorrect-spec error.
                SpecResolver resolver = new SpecResolver(repInfo);
                if (objectSpec is RepObjectSpec)
                {
                    if (resolver.GetRepInfo(
                        ((RepObjectSpec)objectSpec).repSpec) == null)
                        throw new CmException("NO_REP_FOR_CLIENT_SPEC", new object[] {
                    argument, "br:/main/task001@rep:default@localhost:8084"});
                }

                ObjectInfo objInfo = resolver.GetObjectInfoFromSpec(objectSpec);
                if (objInfo == null)
                {
                    notifier.NotifyError(
                        specGenerator.GetIncorrectSpecError(argument));
                    continue;
                }

                SEID owner = objInfo.Owner;
                if (owner == null)
                {
                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.ShowOwnerNoOwner, string.Empty));
                    continue;
                }

                // The owner's name is looked up on the default server, and the kind label is
                // chosen from IsGroup.
                string ownerName = UserInfo.Get().GetNameFromSeidOnDefaultServer(owner);

                string seidType = BaseCommandsLocalization.GetString(owner.IsGroup ?
                    BaseCommandsLocalization.Name.KindGroup :
                    BaseCommandsLocalization.Name.KindUser);

                notifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ShowOwnerSuccess,
                        argument,
                        ownerName,
                        seidType));
            }

            // The exit code does not reflect the per-argument errors above: it is 0 whenever
            // ArgumentReadCount is positive. With no arguments, the usage text is reported with
            // exit code 1.
            if (cla.ArgumentReadCount() > 0)
                return 0;

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }
    }
}
