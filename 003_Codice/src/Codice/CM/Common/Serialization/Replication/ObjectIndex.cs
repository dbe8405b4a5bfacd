/*
 * Replicated object categories as sixteen consecutive values, from TreeNodes at 0 through
 * ReplicatedObjects at 15.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    public enum ObjectIndex
    {
        TreeNodes = 0,
        Branches,
        Items,
        Labels,
        Links,
        LinkReals,
        RevisionMerges,
        Changesets,
        MoveReals,
        Attributes,
        AttributeReals,
        Reviews,
        ReviewComments,
        ACLs,
        SEIDs,
        ReplicatedObjects
    }
}
