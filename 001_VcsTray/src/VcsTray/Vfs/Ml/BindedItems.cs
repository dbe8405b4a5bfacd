namespace VcsTray.Vfs.Ml
{
    internal class BindedItems
    {
        //main item is always root item
        //item linked to mainItem, is bound
        internal readonly Item MainItem;
        internal readonly Item TiedItem;

        /// <summary>
        /// The byte size of one pair in its binary form.
        /// </summary>
        internal const int Size = 10;

        internal BindedItems(byte mainItemLocationIndex, uint mainItemId, byte tiedItemLocationIndex, uint tiedItemId)
        {
            MainItem = new Item(mainItemLocationIndex, mainItemId);
            TiedItem = new Item(tiedItemLocationIndex, tiedItemId);
        }
    }
}
