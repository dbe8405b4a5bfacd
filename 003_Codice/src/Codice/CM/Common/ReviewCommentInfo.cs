/*
 * A review comment's review id, revision id and location spec.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class ReviewCommentInfo : RepObjectInfo
	{
		public long ReviewId;
		public long RevisionId;
		public string LocationSpec;
	}
}
