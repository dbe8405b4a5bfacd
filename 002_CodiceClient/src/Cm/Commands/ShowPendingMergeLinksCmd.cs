/*
 * Lists the pending merge links of a workspace, grouped by mount point, with one output line per
 * link. Execute fills the two format fields from --format and --dstformat or their localized
 * defaults, then finds the workspace from the given path or the current directory. It fetches all
 * pending links and prints each one through NotifyPendingMergeLink, which looks up branch names
 * with GetBranch. The format fields are instance state, so Execute sets them before any link is
 * printed. Any exception inside the try block becomes an error message and exit code -1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using System.Collections.Generic;
using System;
using Codice.CM.Interfaces;

namespace Codice.Client.Cm.Commands
{
    internal class ShowPendingMergeLinksCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_GETSTATUS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_GETSTATUS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_GETSTATUS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, GetOptions(), out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            ReadMachineReadableOptions(cla);

            // The names follow the order of the values NotifyPendingMergeLink passes to
            // string.Format: merge type, source changeset, branch, repository name, server.
            mFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.GetPendingMergeLinksDefaultFormat),
                "mergetype",
                "changesetid",
                "branch",
                "repository",
                "server");

            // The destination format has no merge type, so its values start with the base
            // changeset id.
            mDstFormat = FormatString.GetInfoFormatString(
                cla["--dstformat"],
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.GetPendingMergeLinksDefaultDstFormat),
                "changesetid",
                "branch",
                "repository",
                "server");

            try
            {
                string path = cla.ReadArgument();
                if (path == null)
                    path = CurrentDirectory.Get();

                WorkspaceInfo wkInfo =
                    GetWorkspaceFromPath(path, true);

                IDictionary<MountPoint, IList<PendingMergeLink>> pendingMergeLinks =
                        GetPendingMergeLinks(wkInfo);

                // A null result means there is nothing to print, and it counts as success.
                if (pendingMergeLinks == null)
                    return 0;

                foreach (MountPoint mount in pendingMergeLinks.Keys)
                {
                    IList<PendingMergeLink> linksInMount = pendingMergeLinks[mount];

                    RepositoryInfo repInfo = RepositorySpecResolverProvider.Get()
                        .GetRepInfo(mount.RepSpec);

                    // A mount with a null list is skipped, even though its repository has already
                    // been resolved above.
                    if (linksInMount == null)
                        continue;

                    foreach (PendingMergeLink link in linksInMount)
                    {
                        NotifyPendingMergeLink(
                            notifier,
                            repInfo,
                            link);
                    }
                }
            }
            catch (Exception ex)
            {
                notifier.NotifyError(ex.Message);
                return -1;
            }

            return 0;
        }

        void NotifyPendingMergeLink(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            PendingMergeLink link)
        {
            string branch = GetBranch(repInfo, link.SourceChangesetId);
            string dstBranch = GetBranch(repInfo, link.BaseChangesetId);

            string text = string.Format(mFormat,
                MergeTypeResolver.GetMergeTypeString(link.MergeType),
                link.SourceChangesetId, branch, repInfo.Name,
                ResolveServer.ToDisplayString(repInfo.Server));

            // A BaseChangesetId of -1 marks a link without a base: GetBranch returns null for it
            // and the destination part is left off. So a link with source 12 and base -1 prints
            // only the mFormat text.
            if(link.BaseChangesetId != -1L)
            {
                text += string.Format(mDstFormat,
                    link.BaseChangesetId, dstBranch, repInfo.Name,
                    ResolveServer.ToDisplayString(repInfo.Server));
            }

            // The raw values always include both changeset ids and both branch names, with null
            // for dstBranch when there is no base.
            notifier.NotifyRawMessage(text, new object[]
            {
                MergeTypeResolver.GetMergeTypeString(link.MergeType),
                link.SourceChangesetId, link.BaseChangesetId ,branch ,dstBranch ,repInfo.Name,
                ResolveServer.ToDisplayString(repInfo.Server),
            });
        }

        static string GetBranch(
            RepositoryInfo repInfo, long changesetId)
        {
            // An id of -1 returns null before any server call. Otherwise, two calls resolve the
            // changeset to its branch id and then the branch id to its name.
            if (changesetId == -1)
                return null;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            ChangesetInfo changesetInfo = itemHandler.GetChangesetInfo(
                repInfo.Id, changesetId);

            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);
            BranchInfo branchInfo = branchHandler.GetBranchInfo(
                repInfo.Id, changesetInfo.BranchId);

            return branchInfo.BranchName;
        }

        static IDictionary<MountPoint, IList<PendingMergeLink>>
            GetPendingMergeLinks(WorkspaceInfo wkInfo)
        {
            IOperationsHandler handler = CmConnection.Get().GetOperationsHandler();

            return handler.GetAllPendingMergeLinks(wkInfo);
        }

        static List<string> GetOptions()
        {
            List<string> resultOptions = new List<string>
            {
                "--format",
                "--dstformat"
            };

            // The machine-readable option group is added so that the options read by
            // ReadMachineReadableOptions in Execute pass the option check.
            KnownCommandOptions.MachineReadable.Add(resultOptions);

            return resultOptions;
        }

        string mFormat = string.Empty;
        string mDstFormat = string.Empty;
    }
}
