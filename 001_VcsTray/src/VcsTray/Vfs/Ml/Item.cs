/*
 * Identifies one item by its id and the byte index of its location in a shared table.
 */
namespace VcsTray.Vfs.Ml
{
    internal class Item
    {
        internal readonly byte LocationIndex;
        internal readonly uint ItemId;

        internal Item(byte locationIndex, uint itemId)
        {
            LocationIndex = locationIndex;
            ItemId = itemId;
        }
    }

}
