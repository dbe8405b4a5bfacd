/*
 * Builds and recognizes the comment text that marks an automatically created shelve, tying it to
 * the workspace's current changeset, label or branch. CreateForWorkspace reads the workspace
 * selector and picks the first of changeset, label and branch that is set, looking up the label or
 * branch to get its numeric id. Each factory tags its id with "cs:", "lb:" or "br:", and
 * BuildString places the tagged id after a localized prefix. IsAutomaticShelve checks the other
 * way: a changeset whose id is not above zero and whose comment starts with that same prefix.
 */
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public static class AutomaticShelveComment
    {
        public static string CreateForWorkspace(WorkspaceInfo wkInfo, IBaseCommands baseCommands)
        {
            RepositoryInfo repInfo = baseCommands.GetRepositoryInfoFromPath(wkInfo, wkInfo.ClientPath);

            WorkspaceSelector wkSelector = baseCommands.GetWorkspaceSelector(wkInfo);

            string unused1 = string.Empty;
            string branchName = string.Empty;
            string labelName = string.Empty;
            string unused2 = string.Empty;
            string changesetNumberString = string.Empty;

            baseCommands.GetSelectorUserInformation(
                wkSelector, ref unused1, ref branchName, ref labelName,
                ref changesetNumberString, ref unused2, false);

            // The changeset is checked first, so it wins over a label or branch when the selector
            // reports more than one.
            if (!string.IsNullOrEmpty(changesetNumberString))
            {
                return CreateForChangeset(changesetNumberString);
            }

            if (!string.IsNullOrEmpty(labelName))
            {
                MarkerInfo labelInfo = baseCommands.GetLabel(labelName, repInfo);

                // An unknown label yields null, meaning no comment, instead of an exception.
                if (labelInfo == null) return null;

                return ForLabel(labelInfo.Id);
            }

            if (!string.IsNullOrEmpty(branchName))
            {
                BranchInfo branchInfo = baseCommands.GetBranch(branchName, repInfo);

                if (branchInfo == null) return null;

                // Branches are keyed by numeric BranchId and not by name, so renaming a branch
                // keeps the comment the same.
                return CreateForBranch(branchInfo.BranchId);
            }

            return null;
        }

        public static string CreateForBranch(long branchId)
        {
            return BuildString("br:" + branchId.ToString());
        }

        public static string CreateForChangeset(string changesetNumber)
        {
            // The changeset number is used exactly as the selector gave it, so
            // CalculateShelvedChanges must pass the same string to match.
            return BuildString("cs:" + changesetNumber);
        }

        public static string ForLabel(long labelId)
        {
            return BuildString("lb:" + labelId.ToString());
        }

        public static bool IsAutomaticShelve(ObjectInfo objectInfo)
        {
            if (!(objectInfo is ChangesetInfo)) return false;
            // Ids above zero are treated as ordinary changesets and never count as automatic
            // shelves, whatever their comment.
            if (((ChangesetInfo)objectInfo).ChangesetId > 0) return false;

            // Only the localized prefix is compared, so a shelve matches whatever object id
            // follows it.
            return ((ChangesetInfo)objectInfo).Comment.StartsWith(
                    BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ShelvePendingChangesShelvesetComment));
        }

        static string BuildString(string fromString)
        {
            string commentBeginsWith = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ShelvePendingChangesShelvesetComment);

            string commentEndsWith = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ShelvePendingChangesShelvesetCommentFrom,
                fromString);

            // For CreateForBranch(42), fromString is "br:42", so the result is the localized
            // prefix, one space, then the localized "from" text with "br:42" filled in.
            return commentBeginsWith + ' ' + commentEndsWith;
        }
    }
}
