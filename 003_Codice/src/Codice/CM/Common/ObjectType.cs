namespace Codice.CM.Common
{
    /// <summary>
    /// Describes objects used in the repository to distinguish them when doing a search
    /// </summary>
    public enum ObjectType
    {
        /// <summary>
        /// Numbers are explicit and have gaps (5 to 7, 12, 13, 21); keep existing values unchanged.
        /// </summary>
        RepObject = 0,
        Branch = 1,
        Item = 2,
        Revision = 3,
        ChildItem = 4,
        Marker = 8,
        Link = 9,
        LinkRealization = 10,
        Attribute = 11,
        AttributeRealization = 14,
        ChangeSet = 15,
        MoveRealization = 16,
        Repository = 17,
        Review = 18,
        ReviewComment = 19,
        SecuredPath = 20,
        SecuredItem = 22,
        Unknown = 100
    }
}
