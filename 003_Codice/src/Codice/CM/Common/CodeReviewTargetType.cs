namespace Codice.CM.Common
{
    /// <summary>
    /// What a code review is about, with the numbers of the ObjectType that a review stores as
    /// its target type.
    /// </summary>
    public enum CodeReviewTargetType
    {
        Branch = ObjectType.Branch,
        Changeset = ObjectType.ChangeSet
    }
}
