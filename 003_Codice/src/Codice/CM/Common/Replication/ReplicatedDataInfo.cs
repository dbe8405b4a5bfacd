/*
 * Counts, per kind of object, what a replication run created; every counter starts at zero. It
 * also holds untyped lists of created branches and messages. Those lists start null, so code that
 * fills them must create them first.
 */
using System;
using System.Collections;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedDataInfo
    {
        public long CreatedRevs = 0;
        public long CreatedLinkReals = 0;
        public long CreatedMoveReals = 0;
        public long CreatedLinks = 0;
        public long CreatedRevisionMerges = 0;
        public long CreatedItems = 0;
        public long CreatedLabels = 0;
        public long CreatedLabelReals = 0;
        public long CreatedChangesets = 0;
        public long CreatedAttributes = 0;
        public long CreatedAttributeReals = 0;
        public long CreatedReviewComments = 0;
        public long CreatedReviews = 0;
        public long CreatedACLs = 0;

        public IList CreatedBranches;
        public IList Messages;
    }
}
