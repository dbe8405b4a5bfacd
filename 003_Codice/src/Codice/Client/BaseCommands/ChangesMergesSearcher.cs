/*
 * Describes the pending merges behind a change, as display strings or as changeset ids. The
 * constructor builds localized format strings once. GetMergesInfo keeps only merge-relevant change
 * types. It then collects merges for the item's own revision and, for xlinks, for the xlink in its
 * parent mount. GetMerges asks the finder once per matching category and skips links already
 * collected.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands
{
    public class ChangesMergesSearcher
    {
        public ChangesMergesSearcher(IChangedItemsMergesFinder finder)
        {
            mFinder = finder;

            // Build formats for the merges info requested by calling app
            string fromStr = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.From);
            string toStr = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.To);
            string onStr = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.On);

            // Gives "{type} <From> {source}"; the base variant gives "{type} <From> {base} <To>
            // {source}", and the rep variants add "<On> rep:{repository}".
            mMergeFormat = "{0} " + fromStr + " {1}";
            mMergeWithBaseFormat = "{0} " + fromStr + " {1} " + toStr + " {2}";

            mMergePlusRepFormat = "{0} " + fromStr + " {1} " + onStr + " rep:{2}";
            mMergeWithBasePlusRepFormat = "{0} " + fromStr + " {1} " + toStr + " {2} " + onStr + " rep:{3}";
        }

        public string[] GetChangeMergesInfo(ChangeInfo change)
        {
            return GetMergesInfo(change, change.ChangeTypes);
        }

        public string[] GetChangeMergesInfoForTypes(ChangeInfo change, ChangeTypes allowedTypes)
        {
            // Only types present both in the allowed set and on the change are used; for example,
            // allowed Moved|Deleted on a Moved|Changed change gives Moved.
            return GetMergesInfo(change, ChangeTypesOperator.GetCommon(allowedTypes, change.ChangeTypes));
        }

        public List<long> GetInvolvedChangesetIds(ChangeInfo change)
        {
            if (change.RevInfo == null)
                return new List<long>();

            // Added is taken out of the mask, so a purely added item gives an empty id list.
            ChangeTypes commonTypes = ChangeTypesOperator.GetCommon(change.ChangeTypes,
                ChangeTypesOperator.RemoveTypes(
                    ChangeTypes.Added |
                    ChangeTypes.Deleted |
                    ChangeTypes.CheckedOut |
                    ChangeTypes.Copied |
                    ChangeTypes.Replaced |
                    ChangeTypes.Moved, ChangeTypes.Added));

            if (ChangeTypesOperator.IsEmpty(commonTypes))
                return new List<long>();

            IList<PendingMergeLink> tmpResult = GetMerges(
                    change.Mount.Id, change.RevInfo.ItemId, commonTypes);

            List<long> result = new List<long>();

            // Each link adds its source changeset and, when it has one, its base; ids repeated
            // across links are removed by Distinct.
            foreach (PendingMergeLink link in tmpResult)
            {
                result.Add(link.SourceChangesetId);

                if (link.BaseChangesetId == -1)
                    continue;

                result.Add(link.BaseChangesetId);
            }

            return result.Distinct().ToList();
        }

        string[] GetMergesInfo(ChangeInfo change, ChangeTypes types)
        {
            types = ChangeTypesOperator.GetCommon(types,
                ChangeTypes.Added |
                ChangeTypes.Deleted |
                ChangeTypes.CheckedOut |
                ChangeTypes.Copied |
                ChangeTypes.Replaced |
                ChangeTypes.Moved);

            // A change without any merge-relevant type gets an empty array without querying the
            // finder.
            if (ChangeTypesOperator.IsEmpty(types))
                return new string[0];

            List<string> result = new List<string>();

            FillStandardItemMerges(change, types, result);

            FillXlinkMerges(change, types, result);

            return result.ToArray();
        }

        void FillStandardItemMerges(ChangeInfo change, ChangeTypes types, IList<string> mergesInfo)
        {
            if (change.RevInfo == null)
                return;

            // Standard item merges never use the Added type, while the xlink lookup below keeps
            // it.
            IList<PendingMergeLink> stdMerges = GetMerges(change.Mount.Id, change.RevInfo.ItemId,
                ChangeTypesOperator.RemoveTypes(types, ChangeTypes.Added));

            foreach (PendingMergeLink link in stdMerges)
            {
                // For example, base 10 and source 12 on a merge give "Merge <From> 10 <To> 12".
                if (link.BaseChangesetId != -1)
                {
                    mergesInfo.Add(string.Format(mMergeWithBaseFormat,
                        GetMergeTypeStr(link.MergeType), link.BaseChangesetId, link.SourceChangesetId));
                    continue;
                }

                mergesInfo.Add(string.Format(mMergeFormat,
                    GetMergeTypeStr(link.MergeType), link.SourceChangesetId));
            }
        }

        void FillXlinkMerges(ChangeInfo change, ChangeTypes types, IList<string> mergesInfo)
        {
            // For xlinks, XlinkParentMount and ClientXLink must both be set, because both are read
            // below.
            if (!change.IsXlink)
                return;

            IList<PendingMergeLink> xlinkMerges = GetMerges(
                change.XlinkParentMount.Id, change.ClientXLink.GUID, types);

            foreach (PendingMergeLink link in xlinkMerges)
            {
                if (link.BaseChangesetId != -1)
                {
                    mergesInfo.Add(
                        string.Format(mMergeWithBasePlusRepFormat, GetMergeTypeStr(link.MergeType),
                            link.BaseChangesetId, link.SourceChangesetId, change.XlinkParentMount.RepSpec.ToDisplayString()));
                    continue;
                }

                mergesInfo.Add(
                    string.Format(mMergePlusRepFormat, GetMergeTypeStr(link.MergeType),
                    link.SourceChangesetId, change.XlinkParentMount.RepSpec.ToDisplayString()));
            }
        }

        /// <summary>
        /// The categories are not exclusive, so one types value can query several finder methods,
        /// in the order modified, deleted, moved, added.
        /// </summary>
        IList<PendingMergeLink> GetMerges(MountPointId mountId, object itemId, ChangeTypes types)
        {
            IList<PendingMergeLink> result = new List<PendingMergeLink>();

            if (ChangeTypesClassifier.IsInModifiedCategory(types))
            {
                AddMerges(mFinder.GetMergesForModifiedItem(mountId, itemId), result);
            }

            if (ChangeTypesClassifier.IsInDeletedCategory(types))
            {
                AddMerges(mFinder.GetMergesForDeletedItem(mountId, itemId), result);
            }

            if (ChangeTypesClassifier.IsInMovedCategory(types))
            {
                AddMerges(mFinder.GetMergesForMovedItem(mountId, itemId), result);
            }

            if (ChangeTypesClassifier.IsInAddedCategory(types))
            {
                AddMerges(mFinder.GetMergesForAddedItem(mountId, itemId), result);
            }

            return result;
        }

        void AddMerges(IList<PendingMergeLink> merges, IList<PendingMergeLink> itemMerges)
        {
            if (merges == null || merges.Count == 0)
                return;

            foreach (PendingMergeLink merge in merges)
            {
                // A link already collected from an earlier category is not added again.
                if (itemMerges.Contains(merge))
                    continue;

                itemMerges.Add(merge);
            }
        }

        static string GetMergeTypeStr(MergeType type)
        {
            // Both cherrypick kinds map to "Cherrypick" and both subtractive kinds to
            // "Subtractive"; any type not listed gives "Merge".
            switch (type)
            {
                case MergeType.Merge:
                    return MERGE_STR;
                case MergeType.Cherrypicking:
                case MergeType.IntervalCherrypick:
                    return CHERRYPICK_STR;
                case MergeType.CherrypickSubtractive:
                case MergeType.IntervalCherrypickSubtractive:
                    return SUBTRACTIVE_STR;
            }
            return MERGE_STR;
        }

        IChangedItemsMergesFinder mFinder;

        string mMergeFormat;

        string mMergeWithBaseFormat;

        string mMergePlusRepFormat;

        string mMergeWithBasePlusRepFormat;

        #region NOT LOCALIZABLE
        const string MERGE_STR = "Merge";
        const string CHERRYPICK_STR = "Cherrypick";
        const string SUBTRACTIVE_STR = "Subtractive";
        #endregion
    }
}
