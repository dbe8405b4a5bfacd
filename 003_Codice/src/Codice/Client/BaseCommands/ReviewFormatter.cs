/*
 * Formats code reviews (ReviewInfo) into text rows. After the base pass, each requested field
 * selects a resolver. Assignee names are first cached in one batch from the default server, before
 * the per-row lookups run. Merge destination branch ids go through a BranchNameResolver for the
 * repository. Status codes and merge request states are translated into localized text, and
 * targets are printed as changeset numbers or as "id:" references depending on their type.
 * Resolvers return empty text for entries that are not ReviewInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ReviewFormatter : RepObjectFormatter
    {
        public ReviewFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
            mBrNameResolver = new BranchNameResolver(repInfo);
        }

        public override string[][] Resolve()
        {
            base.Resolve();
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "title":
                        ResolveAllFieldInstances(i, TitleResolver);
                        break;
                    case "assignee":
                        // Caching comes before the per-row lookups in AssigneeResolver, which
                        // query by SEID on the default server.
                        CacheAssigneeNames();
                        ResolveAllFieldInstances(i, AssigneeResolver);
                        break;
                    // "status" and "codereviewstatus" both read StatusId through the same
                    // translation and differ only in their prefix text.
                    case "status":
                        ResolveAllFieldInstances(i, StatusResolver);
                        break;
                    case "codereviewstatus":
                        ResolveAllFieldInstances(i, CodeReviewStatusResolver);
                        break;
                    case "mergerequeststatus":
                        ResolveAllFieldInstances(i, MergeRequestStatusResolver);
                        break;
                    case "destination":
                        ResolveAllFieldInstances(i, MergeDestinationBranchResolver);
                        break;
                    case "target":
                        ResolveAllFieldInstances(i, TargetResolver);
                        break;
                    case "targettype":
                        ResolveAllFieldInstances(i, TargetTypeResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        /// <summary>
        /// Gathers the Assignee of every review and hands all of them to UserInfo in one call
        /// against the default server. Every entry is cast to ReviewInfo here, so a foreign entry
        /// throws.
        /// </summary>
        private void CacheAssigneeNames()
        {
            List<SEID> assigneeSeids = new List<SEID>();

            foreach (ReviewInfo review in mObjects)
                assigneeSeids.Add(review.Assignee);

            UserInfo.Get().CacheNamesFromSeidsOnServer(
                ClientConfig.Get().GetDefaultServer(),
                assigneeSeids);
        }

        /// <summary>
        /// A negative MergeDestinationBranchId gives empty text instead of a branch lookup.
        /// </summary>
        private string MergeDestinationBranchResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null || reviewInfo.MergeDestinationBranchId < 0)
                return string.Empty;

            return mBrNameResolver.GetBranchName(reviewInfo.MergeDestinationBranchId);
        }

        static string TitleResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null)
                return string.Empty;

            return reviewInfo.Title;
        }

        /// <summary>
        /// If the name lookup throws for any reason, the raw SEID data is shown instead, so one
        /// unresolvable user does not abort the whole listing.
        /// </summary>
        static string AssigneeResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null || reviewInfo.Assignee == null)
                return string.Empty;

            try
            {
                return UserInfo.Get().GetNameFromSeidOnDefaultServer(reviewInfo.Assignee);
            }
            catch
            {
                return reviewInfo.Assignee.Data;
            }
        }

        /// <summary>
        /// Example: StatusId 1 yields "Status " followed by the localized reviewed text. An unknown
        /// id yields just "Status ".
        /// </summary>
        static string StatusResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null)
                return string.Empty;

            return "Status " + TranslateCodeReviewStatus(reviewInfo.StatusId);
        }

        static string CodeReviewStatusResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null)
                return string.Empty;

            return "CodeReviewStatus " + TranslateCodeReviewStatus(reviewInfo.StatusId);
        }

        static string MergeRequestStatusResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null)
                return string.Empty;

            return "MergeRequestStatus " + TranslateMergeRequestStatus(reviewInfo.MergeRequestStatus);
        }

        /// <summary>
        /// Changeset targets print the absolute value of TargetId, so a negative id, which
        /// TargetTypeResolver labels Shelve, prints as a positive number: -7 prints "7". Other
        /// target types print "id:" and the raw id, such as "id:15".
        /// </summary>
        static string TargetResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null)
                return string.Empty;

            if (reviewInfo.TargetType != ObjectType.ChangeSet)
            {
                return "id:" + reviewInfo.TargetId;
            }

            return Math.Abs(reviewInfo.TargetId).ToString();
        }

        /// <summary>
        /// For changeset targets the sign of TargetId decides the label: positive means Changeset,
        /// and zero or negative means Shelve. Any type not listed falls back to its enum name.
        /// </summary>
        static string TargetTypeResolver(Object obj)
        {
            ReviewInfo reviewInfo = obj as ReviewInfo;
            if (reviewInfo == null)
                return string.Empty;

            switch (reviewInfo.TargetType)
            {
                case ObjectType.Branch:
                    return "Branch";
                case ObjectType.ChangeSet:
                    return reviewInfo.TargetId > 0 ? "Changeset" : "Shelve";
                default:
                    return reviewInfo.TargetType.ToString();
            }
        }

        /// <summary>
        /// Only ids 0, 1 and 2 map to localized text (under review, reviewed, rework required). Any
        /// other id gives an empty string.
        /// </summary>
        static string TranslateCodeReviewStatus(int reviewStatusId)
        {
            if (reviewStatusId == 0)
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReviewStatusUnderReview);

            if (reviewStatusId == 1)
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReviewStatusReviewed);

            if (reviewStatusId == 2)
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReviewStatusReworkRequired);

            return string.Empty;
        }

        /// <summary>
        /// Known states map to localized strings. An unlisted enum value falls back to its name
        /// from ToString.
        /// </summary>
        static string TranslateMergeRequestStatus(MergeRequestStatus status)
        {
            switch (status)
            {
                case MergeRequestStatus.None:
                    return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusNone);
                case MergeRequestStatus.Draft:
                    return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusDraft);
                case MergeRequestStatus.Closed:
                    return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusClosed);
                case MergeRequestStatus.Open:
                    return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusOpen);
                case MergeRequestStatus.Merged:
                    return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusMerged);
                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// Built once in the constructor and used only for merge destination branch names.
        /// </summary>
        private readonly BranchNameResolver mBrNameResolver;
    }
}
