using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Describes the reason that a user is subscribed to a change in a review
    /// </summary>
    [Serializable]
    public enum ObjectSubscriptionReason : byte
    {
        /// <summary>
        /// Values are grouped by range: 16 to 18 for review activity, 128 for owner, 255 for
        /// manual.
        /// </summary>
        UserIsUnsubscribed = 0,

        UserCommentedInReview = 16,
        UserMentionedInReview = 17,
        UserIsReviewer = 18,

        UserIsOwner = 128,

        UserSubscribedManually = 255,

        // The short names the review e-mail trigger reads the subscribers' reasons with.
        Commented = UserCommentedInReview,
        Mentioned = UserMentionedInReview,
        Reviewer = UserIsReviewer,
        Author = UserIsOwner,
        Subscribed = UserSubscribedManually
    }
}
