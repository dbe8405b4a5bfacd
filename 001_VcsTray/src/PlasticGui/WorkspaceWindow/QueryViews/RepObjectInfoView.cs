// The query views (changesets, labels, code reviews, attributes, shelves, deleted items) turn each
// row into column texts.
using System.Collections.Generic;

using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.QueryViews
{
    public static class RepObjectInfoView
    {
        /// <summary>
        /// A row is either a RepObjectInfo or an extended one that carries its repository.
        /// </summary>
        public static RepObjectInfo GetRepObjectInfo(object objectInfo)
        {
            // Rows from multi-repository queries arrive wrapped and are unwrapped here. Any other
            // object must be a RepObjectInfo, or the final cast throws InvalidCastException.
            ViewQueryResult.ExtendedRepObjectInfo extended =
                objectInfo as ViewQueryResult.ExtendedRepObjectInfo;

            if (extended != null)
                return extended.RepObjectInfo;

            return (RepObjectInfo)objectInfo;
        }

        public static bool IsHighlighted(object highlightedTag, object objectInfo)
        {
            // A null on either side means no highlight. Both sides are unwrapped first, so a plain
            // row and an extended row are compared by their inner RepObjectInfo.
            if (highlightedTag == null || objectInfo == null)
                return false;

            return GetRepObjectInfo(highlightedTag).Equals(GetRepObjectInfo(objectInfo));
        }

        /// <summary>
        /// Columns are matched by their localized header text. Columns shared by every row kind are
        /// checked first. Then the row's runtime type picks the helper. An unknown column or type
        /// yields an empty string.
        /// </summary>
        public static string GetColumnText(
            RepositorySpec repSpec, RepObjectInfo repObjectInfo, string columnName)
        {
            if (Is(columnName, PlasticLocalization.Name.Repository))
                return repSpec.ToString();

            if (Is(columnName, PlasticLocalization.Name.CommentChangesetColumn))
                return repObjectInfo.Comment;

            if (Is(columnName, PlasticLocalization.Name.GuidChangesetColumn))
                return repObjectInfo.GUID.ToString();

            // Each cell makes its own user-name lookup from the owner's SEID on the row's server.
            if (Is(columnName, PlasticLocalization.Name.CreatedByChangesetColumn) ||
                Is(columnName, PlasticLocalization.Name.DeletedItemsLastEditedBy))
                return Plastic.API.GetUserName(repSpec.Server, repObjectInfo.Owner);

            if (Is(columnName, PlasticLocalization.Name.DateChangesetColumn) ||
                Is(columnName, PlasticLocalization.Name.DeletedItemsDateModified))
                return repObjectInfo.LocalTimeStamp.ToString();

            // These type checks run only after the shared columns. For example, a changeset's
            // comment column is answered above and never reaches GetChangesetText.
            if (repObjectInfo is ChangesetInfo)
                return GetChangesetText(repSpec, (ChangesetInfo)repObjectInfo, columnName);

            if (repObjectInfo is MarkerInfo)
                return GetLabelText(repSpec, (MarkerInfo)repObjectInfo, columnName);

            if (repObjectInfo is ReviewInfo)
                return GetReviewText(repSpec, (ReviewInfo)repObjectInfo, columnName);

            if (repObjectInfo is AttributeInfo)
            {
                if (Is(columnName, PlasticLocalization.Name.ChangesetColumnName))
                    return ((AttributeInfo)repObjectInfo).Name;
                return string.Empty;
            }

            if (repObjectInfo is RemovedRealizationInfo)
                return GetRemovedText(repSpec, (RemovedRealizationInfo)repObjectInfo, columnName);

            return string.Empty;
        }

        static string GetChangesetText(
            RepositorySpec repSpec, ChangesetInfo changeset, string columnName)
        {
            if (Is(columnName, PlasticLocalization.Name.ChangesetColumnName))
                return changeset.ChangesetId.ToString();

            // Changesets hold only a branch id, so the name comes from BranchInfoCache, looked up
            // by repository and id.
            if (Is(columnName, PlasticLocalization.Name.BranchChangesetColumn))
                return BranchInfoCache.GetBranch(repSpec, changeset.BranchId).Name;

            return string.Empty;
        }

        static string GetLabelText(RepositorySpec repSpec, MarkerInfo label, string columnName)
        {
            if (Is(columnName, PlasticLocalization.Name.ChangesetColumnName))
                return label.Name;

            // A label's changeset number is shown under the column whose header is the
            // ChangesetFilterNameFormat string.
            if (Is(columnName, PlasticLocalization.Name.ChangesetFilterNameFormat))
                return label.Changeset.ToString();

            if (Is(columnName, PlasticLocalization.Name.BranchChangesetColumn))
            {
                // Only labels that arrive as MarkerExtendedInfo carry a branch name; plain labels
                // show an empty cell.
                MarkerExtendedInfo extended = label as MarkerExtendedInfo;
                return extended == null ? string.Empty : extended.BranchName;
            }

            return string.Empty;
        }

        static string GetReviewText(RepositorySpec repSpec, ReviewInfo review, string columnName)
        {
            if (Is(columnName, PlasticLocalization.Name.CodeReviewTitle))
                return review.Title;

            if (Is(columnName, PlasticLocalization.Name.CodeReviewStatus))
                return review.StatusId.ToString();

            if (Is(columnName, PlasticLocalization.Name.CodeReviewCreationDate))
                return review.LocalModifiedTimeStamp.ToString();

            // Sums user comments, unanswered questions and unresolved changes, clamping each to
            // zero first so that a negative count adds nothing. For example, counts 3, -1 and 2
            // give 5.
            if (Is(columnName, PlasticLocalization.Name.CodeReviewComments))
                return (System.Math.Max(0, review.UserCommentsCount) +
                    System.Math.Max(0, review.UnansweredQuestionsCount) +
                    System.Math.Max(0, review.UnresolvedChangesCount)).ToString();

            if (Is(columnName, PlasticLocalization.Name.CodeReviewReviewers))
            {
                if (review.Reviewers == null)
                    return string.Empty;

                // Each reviewer's SEID is resolved separately, and the names are joined with a
                // comma and a space. For example, two reviewers give "name1, name2".
                List<string> names = review.Reviewers.ConvertAll(
                    reviewer => Plastic.API.GetUserName(repSpec.Server, reviewer.Reviewer));
                return string.Join(", ", names);
            }

            return string.Empty;
        }

        static string GetRemovedText(
            RepositorySpec repSpec, RemovedRealizationInfo removed, string columnName)
        {
            if (Is(columnName, PlasticLocalization.Name.Item))
                return removed.CmPath;

            // Deleted items show the changeset and branch of their directory revision. The branch
            // name is looked up through the cache, as for changesets.
            if (Is(columnName, PlasticLocalization.Name.ChangesetFilterNameFormat))
                return removed.DirRev.Changeset.ToString();

            if (Is(columnName, PlasticLocalization.Name.BranchChangesetColumn))
                return BranchInfoCache.GetBranch(repSpec, removed.DirRev.BranchId).Name;

            return string.Empty;
        }

        static bool Is(string columnName, PlasticLocalization.Name name)
        {
            // Uses ordinal equality against the localized string, so a header in another language
            // matches nothing.
            return columnName == PlasticLocalization.GetString(name);
        }
    }
}
