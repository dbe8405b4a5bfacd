/*
 * Converts between a workspace's selector file and a target made of a repository, a numeric id and
 * a target kind. ReadSelector goes from file to target: it parses the selector text, resolves the
 * repository, takes the kind from the items, and resolves the id, asking the server when a label
 * or branch is named. WriteSelector goes the other way: it looks up names for the id on the
 * server, writes a short selector and returns a stamp of the file. A stamp taken on read or write
 * can later be passed to IsLocallyChanged to detect edits made to the file since then.
 */
using System;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.Tree;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class UpdateBelbenexConnectionTarget
    {
        /// <summary>
        /// SelectorFileStamp is the stamp of the selector file as read, meant to be passed back to
        /// IsLocallyChanged.
        /// </summary>
        internal record TargetInfo(
           RepositoryInfo RepInfo,
           int Id,
           BelbenexConnectionTargetType Type,
           FileStamp SelectorFileStamp);

        /// <summary>
        /// Returns true when there is no snapshot, or when the id, kind, repository or server
        /// differs from it. Server names are compared without regard to case, so "Local" and
        /// "local" count as the same server.
        /// </summary>
        internal static bool IsUpdatedOnServer(string server, RepId repId, int id,
            BelbenexConnectionTargetType type, BelbenexConnectionSnapshot localSnapshot)
        {
            if (localSnapshot == null)
                return true;

            if (localSnapshot.TargetId != id)
                return true;

            if (localSnapshot.TargetType != type)
                return true;

            if (!localSnapshot.TargetRepId.Equals(repId))
                return true;

            return !localSnapshot.TargetServer.Equals(server, StringComparison.OrdinalIgnoreCase);
        }

        internal static FileStamp WriteSelector(
            RepositoryInfo targetRepInfo,
            int targetId,
            BelbenexConnectionTargetType targetType,
            string wkPath)
        {
            string selector = GetSelector(targetRepInfo, targetId, targetType);

            return WriteSelectorContent(selector, wkPath);
        }

        /// <summary>
        /// Stamps the selector file as it is now and compares that stamp with the stored one. Any
        /// inequality, as FileStamp.Equals defines it, counts as a local change.
        /// </summary>
        internal static bool IsLocallyChanged(
            FileStamp selectorFileStamp,
            string belbenexWorkpsacePath)
        {
            string currentSelectorPath = VcsWorkspaceFiles.GetSelectorFilePath(belbenexWorkpsacePath);
            FileStamp currentSelectorFileStamp = new(currentSelectorPath);

            return !selectorFileStamp.Equals(currentSelectorFileStamp);
        }

        /// <summary>
        /// The repository is resolved before the id because label and branch lookups need its
        /// server and RepId. The kind and the id are both derived from the same items array.
        /// </summary>
        internal static TargetInfo ReadSelector(string belbenexWorkspacePath)
        {
            string selectorPath = VcsWorkspaceFiles.GetSelectorFilePath(belbenexWorkspacePath);
            string selectorContent = WorkspaceDataStore.ReadSelectorFromFile(selectorPath);

            // The stamp is taken right after reading, so it describes the content that was parsed.
            FileStamp selectorFileStamp = new(selectorPath);

            // An empty or missing selector is an error here, not an empty result.
            if (string.IsNullOrEmpty(selectorContent))
                throw new Exception(
                    $"No selector content for '{belbenexWorkspacePath}'");

            RepositorySelector repSelector = GetRepositorySelector(selectorContent, belbenexWorkspacePath);
            RepositoryInfo repInfo = GetRepository(repSelector, belbenexWorkspacePath);
            BelbenexConnectionTargetType type = GetTargetType(repSelector.items, belbenexWorkspacePath);
            int id = GetTargetId(repInfo.Server, repInfo.Id, repSelector.items, belbenexWorkspacePath);

            return new TargetInfo(
                repInfo,
                id,
                type,
                selectorFileStamp);
        }

        /// <summary>
        /// Accepts only a selector with exactly one repository entry that has at least one item.
        /// Every other shape throws.
        /// </summary>
        static RepositorySelector GetRepositorySelector(
            string selectorContent,
            string belbenexWorkpsacePath)
        {
            WorkspaceSelector workspaceSelector = SelectorManager.ParseSelector(selectorContent);

            if (workspaceSelector == null ||
                workspaceSelector.Selectors == null ||
                workspaceSelector.Selectors.Length != 1 ||
                workspaceSelector.Selectors[0] == null ||
                workspaceSelector.Selectors[0].items == null ||
                workspaceSelector.Selectors[0].items.Length == 0)
                throw new Exception($"Not valid selector for '{belbenexWorkpsacePath}'");

            RepositorySelector repSelector = workspaceSelector.Selectors[0];
            return repSelector;
        }

        /// <summary>
        /// Builds a repository spec from the selector's repository name and resolves it to full
        /// repository info. An unparsable name gives a null spec and throws.
        /// </summary>
        static RepositoryInfo GetRepository(
            RepositorySelector repositorySelector,
            string belbenexWorkpsacePath)
        {
            SpecGenerator specGenerator = new();
            RepositorySpec repSpec = specGenerator.GenRepositorySpec(
                bForcePreffix: false, repositorySelector.name, null);

            if (repSpec == null)
                throw new Exception(
                    $"Not valid selector repository for '{belbenexWorkpsacePath}'");

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            return repInfo;
        }

        /// <summary>
        /// Items are scanned in order, and the first one carrying a branch, label or shelve decides
        /// the kind. A branch with a changeset is classed as Changeset, and one without as Branch.
        /// Items with none of these are skipped; if none remain, it throws.
        /// </summary>
        static BelbenexConnectionTargetType GetTargetType(
            ItemSelector[] items,
            string belbenexWorkpsacePath)
        {
            foreach (ItemSelector item in items)
            {
                if (item.branch != null)
                {
                    return string.IsNullOrEmpty(item.branch.changeset) ?
                        BelbenexConnectionTargetType.Branch :
                        BelbenexConnectionTargetType.Changeset;
                }

                if (item.label != null)
                    return BelbenexConnectionTargetType.Label;

                if (item.shelve != null)
                    return BelbenexConnectionTargetType.Shelve;
            }

            throw new Exception(
                $"Not valid selector target for '{belbenexWorkpsacePath}'");
        }

        /// <summary>
        /// Shelve names are parsed as integers and changeset numbers are parsed directly, so a
        /// changeset "42" yields 42 without a server call. Labels, and branches without a
        /// changeset, are looked up by name on the server, and their ids are cast to int. Names
        /// that fail to parse or resolve throw.
        /// </summary>
        static int GetTargetId(
            string server,
            RepId repId,
            ItemSelector[] items,
            string belbenexWorkpsacePath)
        {
            foreach (ItemSelector item in items)
            {
                if (item.shelve != null)
                {
                    if (!int.TryParse(item.shelve.name, out int shelveId))
                    {
                        throw new Exception(
                            $"Not valid selector shelve for '{belbenexWorkpsacePath}'");
                    }

                    return shelveId;
                }

                // Within one item this method checks shelve before label and branch, while
                // GetTargetType checks branch first.
                if (item.label != null)
                {
                    MarkerInfo labelInfo = CmConnection.Get().GetMarkerHandler(server)
                        .GetMarkerInfoByName(repId, item.label.name);

                    if (labelInfo == null)
                        throw new Exception(
                            $"Not valid selector label for '{belbenexWorkpsacePath}'");

                    return (int)labelInfo.Id;
                }

                if (item.branch == null)
                    continue;

                if (!string.IsNullOrEmpty(item.branch.changeset))
                {
                    if (!int.TryParse(item.branch.changeset, out int changesetId))
                        throw new Exception(
                            $"Not valid selector changeset for '{belbenexWorkpsacePath}'");

                    return changesetId;
                }

                BranchInfo branchInfo = CmConnection.Get()
                .GetBranchHandler(server)
                .GetBranchInfoByName(repId, item.branch.name);

                if (branchInfo == null)
                    throw new Exception(
                        $"Not valid selector branch for '{belbenexWorkpsacePath}'");

                return (int)branchInfo.Id;
            }

            throw new Exception(
                $"Not valid selector target for '{belbenexWorkpsacePath}'");
        }

        /// <summary>
        /// Produces three lines: repository "name@server", then path "/", then the rule for the
        /// target. For example, a Branch target whose branch is named /main ends with smartbranch
        /// "/main".
        /// </summary>
        static string GetSelector(
            RepositoryInfo targetRepInfo,
            int targetId,
            BelbenexConnectionTargetType targetType)
        {
            return
                $"repository \"{targetRepInfo.Name}@{targetRepInfo.Server}\"{Environment.NewLine}" +
                $"  path \"/\"{Environment.NewLine}" +
                $"    {GetTargetRule(targetRepInfo.Server, targetRepInfo.Id, targetId, targetType)}";
        }

        /// <summary>
        /// Any kind not listed throws NotSupportedException.
        /// </summary>
        static string GetTargetRule(
            string server,
            RepId repId,
            int targetId,
            BelbenexConnectionTargetType targetType)
        {
            switch (targetType)
            {
                case BelbenexConnectionTargetType.Branch:
                    return GetBranchRule(server, repId, targetId);
                case BelbenexConnectionTargetType.Changeset:
                    return GetChangesetRule(server, repId, targetId);
                case BelbenexConnectionTargetType.Label:
                    return GetLabelRule(server, repId, targetId);
                case BelbenexConnectionTargetType.Shelve:
                    return GetShelveRule(targetId);
                default:
                    throw new NotSupportedException(
                        $"Not supported target type '{targetType}'");
            }
        }

        /// <summary>
        /// The id is turned back into a name because the rule refers to the branch by name.
        /// </summary>
        static string GetBranchRule(
            string server,
            RepId repId,
            int brId)
        {
            BranchInfo brInfo = CmConnection.Get()
                .GetBranchHandler(server)
                .GetBranchInfo(repId, brId);

            if (brInfo == null)
                throw new CmException("DOES_NOT_EXIST", new object[] { $"Branch {brId}" });

            return $"smartbranch \"{brInfo.Name}\"";
        }

        /// <summary>
        /// Two server lookups are needed: first the changeset, to learn its branch id, and then
        /// that branch, to learn its name for the rule. Either lookup that fails throws
        /// DOES_NOT_EXIST.
        /// </summary>
        static string GetChangesetRule(
            string server,
            RepId repId,
            int csetId)
        {
            Codice.CM.Common.ChangesetInfo csetInfo = CmConnection.Get()
                .GetItemHandler(server)
                .GetChangesetInfo(repId, csetId);

            if (csetInfo == null)
                throw new CmException("DOES_NOT_EXIST", new object[] { $"Changeset {csetId}" });

            BranchInfo brInfo = CmConnection.Get()
                .GetBranchHandler(server)
                .GetBranchInfo(repId, csetInfo.BranchId);

            if (brInfo == null)
                throw new CmException("DOES_NOT_EXIST", new object[] { $"Branch {csetInfo.BranchId}" });

            return $"smartbranch \"{brInfo.Name}\" changeset \"{csetId}\"";
        }

        /// <summary>
        /// Like the branch rule, this resolves the id to a label name and throws DOES_NOT_EXIST if
        /// there is none.
        /// </summary>
        static string GetLabelRule(string server, RepId repId, int labelId)
        {
            MarkerInfo labelInfo = CmConnection.Get()
                .GetMarkerHandler(server)
                .GetMarkerInfo(repId, labelId);

            if (labelInfo == null)
                throw new CmException("DOES_NOT_EXIST", new object[] { $"Label {labelId}" });

            return $"label \"{labelInfo.Name}\"";
        }

        /// <summary>
        /// Shelves are written by number with no server lookup, which matches GetTargetId parsing
        /// the shelve name back as an integer.
        /// </summary>
        static string GetShelveRule(int targetId)
        {
            return $"shelve \"{targetId}\"";
        }

        /// <summary>
        /// The stamp is taken after writing, so IsLocallyChanged reports false until the file is
        /// modified again.
        /// </summary>
        static FileStamp WriteSelectorContent(string selector, string wkPath)
        {
            string currentSelectorPath = VcsWorkspaceFiles.GetSelectorFilePath(wkPath);
            WorkspaceDataStore.WriteSelectorToFile(
                selector,
                currentSelectorPath);

            return new FileStamp(currentSelectorPath);
        }
    }
}
