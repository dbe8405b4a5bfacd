/*
 * Replaces the comment of a changeset. Execute validates options and lets EditCommentArguments
 * extract the changeset spec and the new comment. It then resolves the spec to its repository and
 * fetches the changeset from that repository's server, by GUID or by number. Finally it hands the
 * repository and changeset to ChangesetEditCommentCmdImpl together with the comment.
 */
using System.Text;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.CM.Interfaces;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class ChangesetEditCommentCmd : BaseConsoleCmd
    {
        #region BaseConsoleCmd

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGESET_EDITCOMMENT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGESET_EDITCOMMENT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGESET_EDITCOMMENT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string sError;

            if (!CheckCommandOptions.Check(cla, null, out sError))
            {
                notifier.NotifyError(sError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            if (!EditCommentArguments.TryRead(cla, out string csetSpec, out string comment, out sError))
            {
                // A failed read may come without its own message, in which case the usage text is
                // printed instead.
                notifier.NotifyError(sError ?? GetUsage(cla));
                return 1;
            }

            SpecGenerator gen = new SpecGenerator(GetCurrentRepository());

            var spec = gen.GenChangesetSpec(false, csetSpec, UnityOrgResolver);
            if (spec == null)
                gen.ExceptIncorrectSpec(csetSpec);

            RepositoryInfo targetRepo = new SpecResolver(GetCurrentRepository()).GetRepInfo(spec.repSpec);
            // The item handler is taken for the target repository's server, which need not be the
            // current repository's server.
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(targetRepo.Server);
            ChangesetInfo targetCSet;
            // A GUID spec is looked up by its GUID, and any other spec by its changeset number.
            if (spec is GuidChangesetSpec)
                targetCSet = itemHandler.GetChangesetInfo(targetRepo.Id, ((GuidChangesetSpec)spec).csGuid);
            else
                targetCSet = itemHandler.GetChangesetInfo(targetRepo.Id, spec.csNumber);

            // A missing changeset is reported with the spec's number and repository display
            // string.
            if (targetCSet == null)
            {
                throw new CmClientException("CMD_ERROR_NO_SUCH_CHANGESET",
                    spec.csNumber, spec.repSpec.ToDisplayString());
            }

            ChangesetEditCommentCmdImpl impl = new ChangesetEditCommentCmdImpl(notifier);
            // The repository and the fetched changeset are passed together, so the edit targets
            // the changeset found above.
            impl.EditChangesetComment(targetRepo, targetCSet, comment);

            return 0;
        }
        #endregion
    }
}
