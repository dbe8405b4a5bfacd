/*
 * A Flags enum whose members each take a separate bit, so types can be OR-combined; None is zero.
 */
using System;

namespace Codice.CM.Client.Differences.CodeReview
{
    [Flags]
    public enum CodeReviewIconType
    {
        None = 0,
        Change = 1 << 0,
        Question = 1 << 1,
        Comment = 1 << 2,
        Timeline = 1 << 3,
        Conversation = 1 << 4,
        Script = 1 << 5
    }
}
