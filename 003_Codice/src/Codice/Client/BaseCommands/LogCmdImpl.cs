/*
 * Builds a changeset log for a workspace and repository. A data provider chosen from the options
 * lists the changesets between two bounds. Each changeset then becomes a log entry, with its
 * changes optionally found by diffing it against its parent. A branch resolver collects the branch
 * names seen along the way so each change can be labelled with its branch. GetLog stores the
 * workspace and repository in fields that the private helpers read, so those helpers rely on
 * GetLog having set them.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common.Threading;
using Codice.Client.BaseCommands.Log;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands
{
    public class LogCmdImpl : CmdImpl
    {
        public LogCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Returns null, not an empty list, when the provider yields no changesets. The SkipChanges
        /// option turns off diffing for every changeset in the log.
        /// </summary>
        public List<LogChangesetInfo> GetLog(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            ChangesetInfo fromCs,
            ChangesetInfo toCs,
            LogOptions options)
        {
            // These fields are overwritten on each GetLog call, and GetDataProvider and the
            // diffing below read them.
            mWkInfo = wkInfo;
            mRepInfo = repInfo;

            IList<ChangesetExtendedInfo> csets = GetChangesetList(fromCs, toCs, options);

            if (csets == null || csets.Count == 0)
                return null;

            return GetLogFromChangesetList(
                csets,
                LogOptionsChecker.IsOptionEnabled(LogOptions.SkipChanges, options));
        }

        List<LogChangesetInfo> GetLogFromChangesetList(
            IList<ChangesetExtendedInfo> csets,
            bool bSkipChanges)
        {
            DiffChangesetCmdImpl cmd = new DiffChangesetCmdImpl(mCmdNotifier);

            LogBranchResolver brResolver = new LogBranchResolver(mRepInfo);

            List<LogChangesetInfo> result = new List<LogChangesetInfo>();

            foreach (ChangesetExtendedInfo csetInfo in csets)
            {
                // Diffing is skipped when changes are not wanted or when ParentId is -1, and such
                // entries end up with no Changes list. Otherwise the diff runs from the parent
                // changeset to this one.
                List<Codice.Client.Commands.ClientDiff> diff =
                    (bSkipChanges || csetInfo.ParentId == -1) ?
                    null : cmd.Diff(mRepInfo, csetInfo.ParentId, csetInfo.ChangesetId, DiffModifiers.None);

                result.Add(GetCsLogInfo(csetInfo, diff, brResolver));
            }

            return result;
        }

        IList<ChangesetExtendedInfo> GetChangesetList(
            ChangesetInfo fromCs,
            ChangesetInfo toCs,
            LogOptions options)
        {
            LogDataProvider provider = GetDataProvider(options);

            return provider.GetChangesetList(fromCs, toCs, options);
        }

        /// <summary>
        /// The OnlyISeeAncestors option picks the ancestor provider; otherwise plain changeset listing is
        /// used.
        /// </summary>
        LogDataProvider GetDataProvider(LogOptions options)
        {
            if (LogOptionsChecker.IsOptionEnabled(LogOptions.OnlyISeeAncestors, options))
                return new LogAncestorsDataProvider(mWkInfo, mRepInfo);

            return new LogChangesetsDataProvider(mWkInfo, mRepInfo);
        }

        /// <summary>
        /// Copies changeset metadata into a log entry and turns each diff into a change entry.
        /// Changes stays unset rather than empty when there are no differences.
        /// </summary>
        LogChangesetInfo GetCsLogInfo(
            ChangesetExtendedInfo csInfo,
            List<Codice.Client.Commands.ClientDiff> differences,
            LogBranchResolver brResolver)
        {
            LogChangesetInfo retCsInfo = new LogChangesetInfo();

            retCsInfo.Comment = csInfo.Comment;
            retCsInfo.Date = csInfo.LocalTimeStamp;
            retCsInfo.ChangesetId = csInfo.ChangesetId;
            retCsInfo.Owner = GetSeidName(csInfo.Owner);
            retCsInfo.Branch = csInfo.BranchName;
            retCsInfo.ObjId = csInfo.Id;
            retCsInfo.GUID = csInfo.GUID;

            // The branch is registered before any change is looked at, even for changesets without
            // diffs, so the resolver knows every changeset branch by the time later revisions ask
            // for names.
            brResolver.AddBranch(csInfo.BranchId, csInfo.BranchName);

            if (differences == null || differences.Count == 0)
                return retCsInfo;

            List<LogChangeInfo> changes = new List<LogChangeInfo>();

            foreach (Codice.Client.Commands.ClientDiff diff in differences)
            {
                LogChangeInfo logDiff = GetLogChangeInfo(diff, brResolver);

                changes.Add(logDiff);
            }

            if (changes.Count > 0)
                retCsInfo.Changes = changes;

            return retCsInfo;
        }

        /// <summary>
        /// Source and destination both start with the diff's path and parent item, and only a move
        /// overrides the source. For example, a file moved from /a/f to /b/f gives SrcCmPath /a/f
        /// and DstCmPath /b/f.
        /// </summary>
        LogChangeInfo GetLogChangeInfo(
            Codice.Client.Commands.ClientDiff diff,
            LogBranchResolver brResolver)
        {
            LogChangeInfo retDiff = new LogChangeInfo();

            retDiff.SrcCmPath = diff.Diff.Path;
            retDiff.SrcParentItemId = diff.Diff.ParentItemId;

            retDiff.DstCmPath = diff.Diff.Path;
            retDiff.DstParentItemId = diff.Diff.ParentItemId;

            if (diff.Diff is DiffMoved)
            {
                retDiff.SrcCmPath = ((DiffMoved)diff.Diff).SrcPath;
                retDiff.SrcParentItemId = ((DiffMoved)diff.Diff).SrcParentItemId;
            }

            retDiff.Type = diff.Diff.Status;

            // Xlink changes return with only paths, parent items and type filled in. Their branch,
            // revision number, owner, date and ids stay unset.
            if (diff.Diff is DiffXlinkChanged)
                return retDiff;

            retDiff.Branch = brResolver.GetBranchName(diff.Diff.RevInfo.BranchId);
            retDiff.RevNo = diff.Diff.RevInfo.ChangesetToString();
            retDiff.Owner = GetSeidName(diff.Diff.RevInfo.Owner);
            retDiff.Date = diff.Diff.RevInfo.LocalTimeStamp;
            retDiff.RevId = diff.Diff.RevInfo.Id;
            retDiff.ParentRevId = diff.Diff.RevInfo.ParentId;

            return retDiff;
        }

        /// <summary>
        /// Any failure while resolving the user's name on the default server falls back to the raw
        /// SEID data, so a lookup error does not abort the whole log.
        /// </summary>
        string GetSeidName(SEID user)
        {
            try
            {
                return Client.Common.UserInfo.Get().GetNameFromSeidOnDefaultServer(user);
            }
            catch
            {
                return user.Data;
            }
        }

        WorkspaceInfo mWkInfo;
        RepositoryInfo mRepInfo;
    }
}
