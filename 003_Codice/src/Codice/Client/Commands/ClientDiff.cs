/*
 * One difference found under a mount point, with optional merge data for the item.
 */
namespace Codice.Client.Commands
{
    public class ClientDiff
    {
        public CM.Common.Mount.MountPointWithPath Mount;
        public CM.Common.Merge.Difference Diff;
        public ItemDiffMerge ItemMerge;

        public ClientDiff(CM.Common.Mount.MountPointWithPath mount, CM.Common.Merge.Difference diff, ItemDiffMerge itemMerge)
        {
            Mount = mount;
            Diff = diff;
            ItemMerge = itemMerge;
        }

        /// <summary>
        /// False unless ItemMerge and its Merges list both exist and the list is non-empty.
        /// </summary>
        public bool HasRelatedMerges()
        {
            return ItemMerge != null && ItemMerge.Merges != null &&
                ItemMerge.Merges.Count > 0;
        }
    }
}
