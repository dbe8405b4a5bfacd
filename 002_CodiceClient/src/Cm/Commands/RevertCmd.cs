/*
 * Reverts workspace items to an earlier revision. Each positional argument is a path spec with a
 * branch, label or changeset. For each one the workspace, the item's current revision and its
 * repository are found, and a RevSpec is built for the same item at the requested point. That
 * RevSpec is resolved in the repository and handed to RevertCmdImpl. Specs run in the order given,
 * and the first CmException stops the ones after it.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RevertCmd : BaseConsoleCmd
    {

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REVERT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REVERT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REVERT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (Codice.Client.Commands.ICmdNotifier)this;

            string path;

            RepositoryInfo repInfo = GetCurrentRepository();

            SpecGenerator specGen = new SpecGenerator();
            // The resolver starts from the current repository, but each RevSpec below gets the
            // repository of its own path when one is found.
            SpecResolver specResolver = new SpecResolver(repInfo);

            while ((path = cla.ReadArgument()) != null)
            {
                RevertItem(cmdNotifier, specGen, specResolver, path, UnityOrgResolver);
            }

            // Success depends only on whether any argument was read. With none, the usage is
            // printed.
            if (cla.ArgumentReadCount() > 0)
                return 0;

            cmdNotifier.NotifyError(GetUsage(cla));

            return 1;
        }

        void RevertItem(Codice.Client.Commands.ICmdNotifier notifier,
            SpecGenerator specGen,
            SpecResolver resolver,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            PathUserRevSpec pathRevSpec =
                GetPathUserRevSpec(specGen, spec, unityOrgResolver);

            // The workspace is found from the path as typed, while the revision and repository
            // lookups use the path returned by Platform.GetSymLinkPath.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(pathRevSpec.path);

            string path = GetPathFromRevSpec(pathRevSpec);

            RevisionInfo wkRevInfo = GetWorkspaceRevisionInfoByPath(wkInfo, path);

            // The target uses the item id of the workspace revision, so the revision found belongs
            // to the same item.
            RevSpec revSpec = GetRevSpecFromPathUserRevSpec(
                pathRevSpec, wkRevInfo.ItemId);

            RepositoryInfo repInfo =
                GetRepositoryFromPath(wkInfo, path);

            if (repInfo != null)
                revSpec.repSpec = repInfo.GetRepSpec();

            RevisionInfo revInfo = resolver.GetObjectInfoFromSpec(
                revSpec) as RevisionInfo;

            // A spec that resolves to nothing, or to something other than a revision, is reported
            // with the text the user typed.
            if (revInfo == null)
                throw new CmException("REVISION_CANT_BE_FOUND", spec);

            RevertCmdImpl revertCmdImpl =
                new RevertCmdImpl(notifier);

            revertCmdImpl.Revert(
                path, wkInfo, wkRevInfo, revInfo, revSpec, spec);
        }

        static RevisionInfo GetWorkspaceRevisionInfoByPath(
            WorkspaceInfo wkInfo, string path)
        {
            WorkspaceTreeNode wkNode =
                CmConnection.Get().GetWorkspaceTreeHandler().GetWorkspaceTree(
                    wkInfo, path, false);

            // A missing node or a node without revision info throws REVISION_CANT_BE_FOUND with
            // the path.
            if (wkNode == null ||
                wkNode.RevInfo == null)
                throw new CmException("REVISION_CANT_BE_FOUND", path);

            return wkNode.RevInfo;
        }

        static string GetPathFromRevSpec(PathUserRevSpec revSpec)
        {
            return Platform.GetSymLinkPath(revSpec.path);
        }

        static PathUserRevSpec GetPathUserRevSpec(
            SpecGenerator specGen, string spec, IUnityOrgResolver unityOrgResolver)
        {
            PathUserRevSpec revSpec =
                specGen.GenRevSpec(false, spec, unityOrgResolver) as PathUserRevSpec;

            // When the spec is not a path revision spec, ExceptIncorrectSpec is called with it.
            if (revSpec == null)
                specGen.ExceptIncorrectSpec(spec);

            return revSpec;
        }

        /// <summary>
        /// A branch or label name takes priority, and the changeset number then stays -1. Only when
        /// both are empty is csNumber parsed, so "42" gives changeset 42. A non-numeric or null
        /// value makes long.Parse throw.
        /// </summary>
        static RevSpec GetRevSpecFromPathUserRevSpec(
            PathUserRevSpec revSpec, long itemId)
        {
            RevSpec result = new RevSpec();

            result.itemId = itemId;
            result.brName = revSpec.brName;
            result.lbName = revSpec.lbName;
            result.changesetNumber = -1;

            if(!string.IsNullOrEmpty(revSpec.brName) ||
                !string.IsNullOrEmpty(revSpec.lbName))
                return result;

            result.changesetNumber = long.Parse(revSpec.csNumber);
            return result;
        }
    }
}
