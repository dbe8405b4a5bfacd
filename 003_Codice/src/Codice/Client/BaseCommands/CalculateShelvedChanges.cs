/*
 * Finds the current user's automatic shelves for the object a workspace is on. GetShelvedChanges
 * resolves the repository and selector, then dispatches in the same changeset, label, branch order
 * as AutomaticShelveComment.CreateForWorkspace. Each helper looks the object up, and
 * GetShelvedChanges then runs a find query on owner, a date no earlier than the object's
 * timestamp, and the exact comment AutomaticShelveComment builds for that object. Results are
 * sorted newest first and returned with the repository spec; null means the repository, selector
 * rule or object could not be resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Pairs the repository spec with the matching shelves, which GetShelvedChanges hands over
    /// sorted newest first.
    /// </summary>
    public class ShelvedChangesInfo
    {
        public readonly RepositorySpec RepSpec;
        public readonly List<ChangesetInfo> ShelvedChanges;

        public ShelvedChangesInfo(RepositorySpec repSpec, List<ChangesetInfo> shelvedChanges)
        {
            RepSpec = repSpec;
            ShelvedChanges = shelvedChanges;
        }
    }

    public class CalculateShelvedChanges : ICalculateShelvedChanges
    {
        readonly IBaseCommands mBaseCommands;

        public CalculateShelvedChanges(IBaseCommands baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        /// <summary>
        /// Explicit interface implementation, so callers reach it only through
        /// ICalculateShelvedChanges.
        /// </summary>
        ShelvedChangesInfo ICalculateShelvedChanges.GetShelvedChanges(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                throw new ArgumentNullException("wkInfo");

            RepositoryInfo repInfo = mBaseCommands.GetRepositoryInfoFromPath(wkInfo, wkInfo.ClientPath);

            // A path outside any repository gives null rather than an exception.
            if (repInfo == null) return null;

            WorkspaceSelector wkSelector = mBaseCommands.GetWorkspaceSelector(wkInfo);

            string unused1 = string.Empty;
            string branchName = string.Empty;
            string labelName = string.Empty;
            string unused2 = string.Empty;
            string changesetNumberString = string.Empty;

            mBaseCommands.GetSelectorUserInformation(
                wkSelector, ref unused1, ref branchName, ref labelName,
                ref changesetNumberString, ref unused2, false);

            // Order must match AutomaticShelveComment.CreateForWorkspace, or the comment searched
            // for would differ from the one written.
            if (!string.IsNullOrEmpty(changesetNumberString))
                return GetShelvedChangesForChangeset(repInfo, changesetNumberString);

            if (!string.IsNullOrEmpty(labelName))
                return GetShelvedChangesForLabel(repInfo, labelName);

            if (!string.IsNullOrEmpty(branchName))
                return GetShelvedChangesForBranch(repInfo, branchName);

            return null;
        }

        ShelvedChangesInfo GetShelvedChangesForBranch(RepositoryInfo repInfo, string branchName)
        {
            BranchInfo branchInfo = mBaseCommands.GetBranch(branchName, repInfo);

            if (branchInfo == null)
                return null;

            return GetShelvedChanges(repInfo, branchInfo.LocalTimeStamp,
                AutomaticShelveComment.CreateForBranch(branchInfo.BranchId));
        }

        ShelvedChangesInfo GetShelvedChangesForChangeset(
            RepositoryInfo repInfo, string changesetNumberString)
        {
            long changesetNumberLong;

            // A changeset string that is not a number gives null.
            if (!long.TryParse(changesetNumberString, out changesetNumberLong))
                return null;

            ChangesetInfo changesetInfo = mBaseCommands.GetChangeset(
                changesetNumberLong, repInfo);

            if (changesetInfo == null)
                return null;

            // The comment is built from the original string, not the parsed long, so it matches
            // what CreateForWorkspace wrote from the same selector value.
            return GetShelvedChanges(repInfo, changesetInfo.LocalTimeStamp,
                AutomaticShelveComment.CreateForChangeset(changesetNumberString));
        }

        ShelvedChangesInfo GetShelvedChangesForLabel(
            RepositoryInfo repInfo, string labelName)
        {
            MarkerInfo labelInfo = mBaseCommands.GetLabel(labelName, repInfo);

            if (labelInfo == null)
                return null;

            return GetShelvedChanges(repInfo, labelInfo.LocalTimeStamp,
                AutomaticShelveComment.ForLabel(labelInfo.Id));
        }

        ShelvedChangesInfo GetShelvedChanges(RepositoryInfo repInfo, DateTime iniDate, string comment)
        {
            // The date uses the round-trip "O" format, and only shelves created at or after the
            // object's timestamp are searched.
            string query = string.Format(
                "find shelve where owner='me' and date >='{0}' and comment='{1}'",
                iniDate.ToString("O"),
                comment);

            QueryResult queryResult = mBaseCommands.FindQuery(repInfo, query, null);

            // Only the first result set of the query is read.
            List<ChangesetInfo> changesetList = BuildChangesetInfoList(queryResult.Result[0]);

            // Comparing y to x sorts in descending order, so the latest shelve comes first.
            changesetList.Sort(((x, y) => y.LocalTimeStamp.CompareTo(x.LocalTimeStamp)));

            return new ShelvedChangesInfo(repInfo.GetRepSpec(), changesetList);
        }

        static List<ChangesetInfo> BuildChangesetInfoList(IList list)
        {
            var result = new List<ChangesetInfo>(list.Count);

            // Each element is cast to ChangesetInfo; any other element type throws
            // InvalidCastException.
            foreach (ChangesetInfo cs in list)
                result.Add(cs);

            return result;
        }
    }
}
