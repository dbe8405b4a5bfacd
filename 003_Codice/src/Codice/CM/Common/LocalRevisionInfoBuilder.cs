namespace Codice.CM.Common
{
    /// <summary>
    /// Builds the revision of an item added locally: not checked in yet (id and changeset -1),
    /// with no parent revision, a local item id and the branch it is added on.
    /// </summary>
    public static class LocalRevisionInfoBuilder
    {
        public static RevisionInfo BuildLocalAddRevisionInfo(
            RepId repId,
            long branchId,
            long itemId,
            EnumRevisionType type,
            SEID owner)
        {
            RevisionInfo result = new RevisionInfo();
            result.Id = -1;
            result.Changeset = -1;
            result.ParentId = -1;
            result.ItemId = itemId;
            result.BranchId = branchId;
            result.RepId = repId;
            result.Type = type;
            result.Owner = owner;
            return result;
        }
    }
}
