/*
 * A code review's data: its reviewers list, counters that default to -1, and merge request fields.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
	[Serializable]
	public class ReviewInfo : RepObjectInfo
	{
		public string Title;
		public long FIdAssignee;
		public List<CodeReviewerInfo> Reviewers;
		public int CommentsCount = -1;
		public int UserCommentsCount = -1;
		public int UnresolvedChangesCount = -1;
		public int UnansweredQuestionsCount = -1;
		public int StatusId;
		public long TargetId;
		public ObjectType TargetType;
		private ulong mUtcModifiedTicks;
		public ulong mDateClosed;
		public MergeRequestStatus MergeRequestStatus = MergeRequestStatus.None;
		public long MergeDestinationBranchId = -1;

		/// <summary>
		/// The first reviewer stands as the assignee. The result is null when there are no
		/// reviewers.
		/// </summary>
		public SEID Assignee
		{
			get
			{
				if (Reviewers != null && Reviewers.Count > 0)
					return Reviewers[0].Reviewer; 
				else 
					return null;
			}
		}
		public DateTime LocalModifiedTimeStamp
		{
			get
			{
				// Zero ticks return DateTime.MinValue directly instead of converting it to local
				// time.
				if (mUtcModifiedTicks == 0)
					return DateTime.MinValue;

				return new DateTime((long)mUtcModifiedTicks).ToLocalTime();
			}
		}

		public DateTime UtcModifiedTimeStamp
		{
			get
			{
				return new DateTime((long)mUtcModifiedTicks, DateTimeKind.Utc);
			}

			set
			{
				mUtcModifiedTicks = (ulong)value.Ticks;
			}
		}

		/// <summary>
		/// Needs both a status other than None and a destination branch id other than -1.
		/// </summary>
		public bool IsMergeRequest => MergeRequestStatus != MergeRequestStatus.None && MergeDestinationBranchId != -1;

		/// <summary>
		/// A null assignee clears a non-empty list. Otherwise the list is replaced by a new one
		/// that holds the assignee, or stays empty when the assignee is null.
		/// </summary>
		public void SetLegacyAssignee(SEID assignee)
        {
            if (assignee == null && Reviewers != null && Reviewers.Count > 0)
            {
                Reviewers.Clear();
            }
            else
            {
                Reviewers = new List<CodeReviewerInfo>();
                if (assignee == null)
                    return;
                Reviewers.Add(new CodeReviewerInfo{ Reviewer = assignee });
            }

        }
	}
}
