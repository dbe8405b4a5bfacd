/*
 * Pairs an item name with a parent item id that starts at -1.
 */
namespace Codice.CM.Common.Merge
{
    public class ParentInfo
    {
        public string ItemName;
        public long ParentItemId = -1;
    }
}
