/*
 * Resolves one path spec to a file revision and passes its path, repository and RevisionInfo to
 * BaseCommandsImpl.GetRevision, for the workspace found from that path. Nothing is printed on
 * success. Specs that are not path specs, that do not resolve, or that resolve to something other
 * than a RevisionInfo go to SpecGenerator.ExceptIncorrectSpec. Directory revisions throw
 * CmClientException.
 */
using System;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class GetRevisionCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_GETREVISION");
        }
        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_GETREVISION");
        }
        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_GETREVISION");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(
                cla, null, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string spec = cla.ReadArgument();

            // Only the first argument is read; any further arguments are not checked here.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // 1. Resolve spec into objectinfo
            SpecGenerator specGenerator = new SpecGenerator();
            BaseRevSpec revSpec = specGenerator.GenRevSpec(
                false,
                spec,
                UnityOrgResolver);

            // Only path specs are accepted; every other spec kind goes to ExceptIncorrectSpec.
            if (!(revSpec is PathUserRevSpec))
            {
                specGenerator.ExceptIncorrectSpec(spec);
            }

            PathUserRevSpec pathRevSpec = (PathUserRevSpec)revSpec;

            ObjectInfo objectInfo = new SpecResolver(GetCurrentRepository())
                .GetObjectInfoFromSpec(pathRevSpec);

            if (objectInfo == null)
            {
                // When resolution fails and the spec names no repository,
                // GetCurrentWorkspace(true) runs before the incorrect-spec error.
                if (pathRevSpec.repSpec == null)
                {
                    GetCurrentWorkspace(true);
                }

                specGenerator.ExceptIncorrectSpec(spec);
            }

            if (!(objectInfo is RevisionInfo))
            {
                specGenerator.ExceptIncorrectSpec(spec);
            }

            RevisionInfo revisionInfo = objectInfo as RevisionInfo;

            // Directory revisions are refused with the message key
            // GET_REVISION_DIRECTORY_NOT_SUPPORTED.
            if (revisionInfo.Type == EnumRevisionType.enDirectory)
            {
                throw new CmClientException("GET_REVISION_DIRECTORY_NOT_SUPPORTED");
            }

            string path = Platform.GetPath(pathRevSpec.path);
            RepositorySpec repSpec = pathRevSpec.repSpec;

            // 2. Do a getrevission silently
            BaseCommandsImpl baseCommandsImpl = new BaseCommandsImpl();
            // The workspace is looked up from the item's own path.
            baseCommandsImpl.GetRevision(
                GetWorkspaceFromPath(path, false /*find workspace*/),
                repSpec,
                path,
                revisionInfo);

            return 0;
        }
    }
}
