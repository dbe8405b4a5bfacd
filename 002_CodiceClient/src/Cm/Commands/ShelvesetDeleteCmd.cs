/*
 * Deletes a shelveset named by a spec string, taken either from the first positional argument in
 * Execute or from ShelveCmd's --delete value through DeleteShelveset. The repository comes from
 * the spec when it names one and from the current repository otherwise. The boolean delete result
 * maps to exit code 0 or 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShelvesetDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHELVESET_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHELVESET_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHELVESET_DELETE");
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

            string shelveSpecString = cla.ReadArgument();
            if (string.IsNullOrEmpty(shelveSpecString))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            return DeleteShelveset(shelveSpecString, UnityOrgResolver);
        }

        internal int DeleteShelveset(
            string shelveSpecString,
            IUnityOrgResolver unityOrgResolver)
        {
            ShelveSpec shelveSpec = GetShelveSpec.Get(shelveSpecString, unityOrgResolver);

            // Unlike apply, delete does not require the spec's repository to match the current
            // one; it resolves and uses whichever repository the spec names.
            RepositoryInfo repInfo = shelveSpec.repSpec == null ?
                GetCurrentRepository() :
                RepositorySpecResolverProvider.Get().GetRepInfo(shelveSpec.repSpec);

            return ShelvesetCommon.Delete(repInfo, shelveSpec.shNumber) ? 0 : 1;
        }
    }
}
