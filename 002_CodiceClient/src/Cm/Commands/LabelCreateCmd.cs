/*
 * Creates a label, or applies an existing one to a changeset, from command-line arguments. Execute
 * reads a label name, an optional positional changeset spec or path, and an optional --changeset
 * number, and turns them into marker and changeset specs. It then works out the repository with
 * GetRepositoryInfo and the changeset number with GetChangeset, and resolves the label. An unknown
 * label is created at that changeset, and with -s or --allxlinkedrepositories also in the xlinked
 * repositories. A known label gets its comment replaced when one is given and is then applied to
 * the changeset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class LabelCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LABEL_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LABEL_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LABEL_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            if (!CheckCommandOptions.Check(
                     cla, new string[] 
                     { 
                         "--allxlinkedrepositories", 
                         "-s",
                         "--changeset"
                     }, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            // Either xlink option turns on labelling of xlinked repositories, but only the branch
            // that creates a new label reads it; applying an existing label ignores it.
            bool bIsXlink = (cla["-s"] != null) 
                         || (cla["--allxlinkedrepositories"] != null);

            // -1 marks --changeset as absent, and GetChangesetSpec and the conflict check below
            // test for it; a non-numeric value makes long.Parse throw a FormatException.
            long csetNumFromArgument = (cla["--changeset"] != null) ?
                long.Parse(cla["--changeset"]) : -1;

            // The second positional argument is optional and may be either a changeset spec or a
            // path inside a workspace.
            string labelName = cla.ReadArgument();
            string csetSpec = cla.ReadArgument();

            if (string.IsNullOrEmpty(labelName))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // A positional changeset spec and --changeset both name the changeset, so giving both
            // is a usage error, as is any third positional argument below.
            if (!string.IsNullOrEmpty(csetSpec) && csetNumFromArgument != -1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            if (cla.ReadArgument() != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            SpecGenerator specGenerator = new SpecGenerator();

            MarkerSpec labelSpec = GetLabelSpec(
                labelName, specGenerator, UnityOrgResolver);

            ChangesetSpec changesetSpec = GetChangesetSpec(
                csetSpec, csetNumFromArgument, specGenerator, UnityOrgResolver);

            // Positional text that does not parse as a changeset spec is taken as a path and made
            // absolute; otherwise the workspace comes from the current directory.
            string path = (changesetSpec == null && !string.IsNullOrEmpty(csetSpec)) ?
                Path.GetFullPath(csetSpec) : CurrentDirectory.Get();

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(
                path, false);

            // True only in that path case, so GetRepositoryInfo checks the label's repository
            // against the one holding the path.
            bool bNeedToCheckPathRepo = changesetSpec == null && !string.IsNullOrEmpty(csetSpec);

            RepositoryInfo repInfo = GetRepositoryInfo(
                wkInfo, labelSpec, changesetSpec, path, bNeedToCheckPathRepo);

            long csetNum = GetChangeset(wkInfo, changesetSpec);

            string objectName = labelSpec.markerName;
            string comment = GetComment(cla);

            SpecResolver specResolver = new SpecResolver(repInfo);

            // A null result means no label of that name exists in the chosen repository, which
            // selects creation over applying.
            MarkerInfo labelInfo = specResolver.ResolveMarkerSpec(labelSpec);

            if (labelInfo == null)
            {
                // If label doesn't exist, create it
                LabelCreator.MkLabel(repInfo, objectName, csetNum, comment);

                if (bIsXlink)
                {
                    IList<ClientXlink> clientXlinks;

                    // With an explicit changeset, xlinks come from that changeset's tree;
                    // otherwise they are the workspace's loaded xlinks, which matches GetChangeset
                    // using the workspace's loaded changeset.
                    if (changesetSpec != null)
                    {
                        IList<ClientXlink> xlinksInChangesetTree =
                            BuildBaseCommands().GetXlinksInChangesetTree(repInfo, csetNum);

                        clientXlinks = xlinksInChangesetTree;
                    }
                    else
                    {
                        clientXlinks = GetLoadedXlinksOnWorkspace(wkInfo);
                    }

                    LabelCreator.MkLabelInAllXlinkedRepositories(
                        objectName, comment, clientXlinks);
                }

                return 0;
            }

            // An empty comment leaves the existing label's comment untouched; the label is applied
            // to the changeset either way.
            if (!string.IsNullOrEmpty(comment))
                UpdateObjectComment.Update(repInfo, labelInfo, comment);

            Labeler.LabelChangeset(notifier, repInfo.GetRepSpec(), wkInfo,
                labelInfo.Id, csetNum);

            return 0;
        }

        /// <summary>
        /// Precedence: a repository named in the changeset spec, else the one holding the path. If
        /// the positional argument was a path and a repository was found, the label's own
        /// repository, when named, must equal it and that repository is returned. Otherwise a
        /// repository named in the label spec wins. Example: a label spec naming one repository and
        /// a changeset spec naming another throw REPSPECS_DONT_MATCH before any lookup.
        /// </summary>
        static RepositoryInfo GetRepositoryInfo(
            WorkspaceInfo wkInfo,
            MarkerSpec labelSpec,
            ChangesetSpec csetSpec,
            string path,
            bool bNeedToCheckPathRepo)
        {
            RepositoryInfo result = null;

            if (csetSpec == null && labelSpec == null)
            {
                result = GetRepositoryFromPath(
                    wkInfo, path);

                if (result == null)
                    throw new CmException("COULDNT_GET_REPOSITORY_FROM_PATH", path);
            }

            if (csetSpec != null && csetSpec.repSpec != null &&
                labelSpec != null && labelSpec.repSpec != null &&
                !csetSpec.repSpec.Equals(labelSpec.repSpec))
            {
                throw new CmException("REPSPECS_DONT_MATCH");
            }

            if (csetSpec != null && csetSpec.repSpec != null)
                result = RepositorySpecResolverProvider.Get().GetRepInfo(csetSpec.repSpec);

            if (result == null)
                result = GetRepositoryFromPath(wkInfo, path);

            if (result != null && bNeedToCheckPathRepo)
            {
                if (labelSpec.repSpec != null &&
                    !labelSpec.repSpec.EqualsToRepInfo(result))
                    throw new CmException("REPSPECS_DONT_MATCH");

                return result;
            }

            // A repository named in the label spec overrides one taken from the changeset spec;
            // the mismatch check above keeps them equal when both are named.
            if (labelSpec.repSpec != null)
                return RepositorySpecResolverProvider.Get().GetRepInfo(
                    labelSpec.repSpec);

            if (result == null)
                throw new CmException("COULDNT_GET_REPOSITORY_FROM_PATH", path);

            return result;
        }

        /// <summary>
        /// With --changeset the returned spec holds only the number and no repository, so
        /// GetRepositoryInfo falls back to the path or the label spec.
        /// </summary>
        static ChangesetSpec GetChangesetSpec(
            string spec,
            long csNumber,
            SpecGenerator spg,
            IUnityOrgResolver unityOrgResolver)
        {
            if (csNumber == -1)
                return spg.GenChangesetSpec(
                    false, spec, unityOrgResolver);

            ChangesetSpec res = new ChangesetSpec();
            res.csNumber = csNumber;
            return res;
        }

        /// <summary>
        /// The workspace's loaded changeset is read only when no changeset spec exists.
        /// </summary>
        static long GetChangeset(
            WorkspaceInfo wkInfo, ChangesetSpec csetSpec)
        {
            if (csetSpec != null)
                return csetSpec.csNumber;

            return GetLoadedChangesetOnWorkspace(wkInfo);
        }

        static MarkerSpec GetLabelSpec(
            string labelName,
            SpecGenerator spg,
            IUnityOrgResolver unityOrgResolver)
        {
            MarkerSpec labelSpec = spg.GenMarkerSpec(false, labelName, unityOrgResolver);

            if (labelSpec == null)
            {
                throw new CmException("CMD_ERROR_LABEL_INCORRECTMARKERSPEC",
                                      labelName);
            }

            return labelSpec;
        }

        static long GetLoadedChangesetOnWorkspace(WorkspaceInfo wkInfo)
        {
            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            // The workspace must allow the Label command before its loaded changeset is read.
            ApplicableWorkspaceCommandsChecker.CheckCommand(
                wkInfo, WorkspaceCommandType.Label);

            return wkTreeHandler.GetLoadedChangeset(wkInfo);
        }

        static IList<ClientXlink> GetLoadedXlinksOnWorkspace(WorkspaceInfo wkInfo)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(
                wkInfo, WorkspaceCommandType.Label);

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceXlinkList list = wkTreeHandler.GetWorkspaceXlinks(wkInfo);

            // A null xlink list is passed on as null rather than as an empty list.
            if (list == null) return null;

            List<ClientXlink> resultList = new List<ClientXlink>();

            foreach (WorkspaceXlink xlink in list.GetXLinksList())
                resultList.Add(xlink);

            return resultList;
        }
    }
}
