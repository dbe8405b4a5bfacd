namespace Codice.CM.Common
{
    /// <summary>
    /// UnderReview is 0, so it is also the default value of an unset field.
    /// </summary>
    public enum CodeReviewStatus : byte
    {
        UnderReview = 0, // Initial state
        Reviewed = 1, // Mark changeset as code review has been done. This will umblock any merges
        ReworkRequired = 2 // Mark changeset as requiring rework
    }
}
