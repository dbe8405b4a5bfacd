/*
 * Console command that takes a revision spec and a target path and passes them to UndeleteCmdImpl.
 * It rejects specs that are path based, and specs that name a repository other than the
 * workspace's at that path. It then converts the spec to a RevSpec holding an item id and
 * changeset. ConvertToRevSpec is public and static; it resolves non-RevSpec specs through
 * SpecResolver against the workspace repository.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class UndeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_UNDELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_UNDELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_UNDELETE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(cla, null, out string errorOption))
            {
                notifier.NotifyError(errorOption);
                notifier.NotifyError(GetHelp(cla));
                return 1;
            }

            // Both arguments are read first and the read count is checked next, so fewer than two
            // prints usage and returns 1.
            string sSpec = cla.ReadArgument();
            string sPath = cla.ReadArgument();
            if (cla.ArgumentReadCount() != 2)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // A relative path resolves against the process working directory.
            sPath = System.IO.Path.GetFullPath(sPath);

            var specGenerator = new SpecGenerator();
            BaseRevSpec revSpec = specGenerator.GenRevSpec(false, sSpec, UnityOrgResolver);
            // A null or path-based spec is handed to ExceptIncorrectSpec, because the revision
            // must be named independently of a path.
            if (revSpec == null || revSpec is PathBasedRevSpec)
                specGenerator.ExceptIncorrectSpec(sSpec);

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(sPath);
            RepositoryInfo repInfo = GetRepositoryFromPath(wkInfo, sPath);
            if (repInfo == null || wkInfo == null)
                throw new CmException("ISNOT_WK", sPath);

            // A spec that names a repository must match the workspace repository; a spec without
            // one uses the workspace repository.
            if (revSpec.repSpec != null && !repInfo.Equals(revSpec.repSpec))
                throw new CmClientException("MUST_BE_ON_SAME_REP", sSpec, sPath);

            RevSpec revisionSpec = ConvertToRevSpec(repInfo, revSpec, sSpec);

            UndeleteCmdImpl undeleteCmd = new UndeleteCmdImpl(notifier);
            undeleteCmd.Undelete(
                repInfo.GetRepSpec(),
                wkInfo,
                revisionSpec,
                sPath);

            return 0;
        }

        public static RevSpec ConvertToRevSpec(
            RepositoryInfo repInfo, BaseRevSpec baseRevSpec, string spec)
        {
            // A spec already in RevSpec form is returned as is. Otherwise it is resolved to a
            // RevisionInfo, and only its item id and changeset are copied into a new RevSpec.
            if (baseRevSpec is RevSpec)
                return (RevSpec)baseRevSpec;

            SpecResolver specResolver = new SpecResolver(repInfo);
            RevisionInfo revision = specResolver.GetObjectInfoFromSpec(baseRevSpec) as RevisionInfo;
            // A spec that resolves to nothing, or to something other than a revision, throws
            // REVISION_CANT_BE_FOUND.
            if (revision == null)
                throw new CmException("REVISION_CANT_BE_FOUND", spec);

            RevSpec result = new RevSpec();
            result.itemId = revision.ItemId;
            result.changesetNumber = revision.Changeset;

            return result;
        }
    }
}
