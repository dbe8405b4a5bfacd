/*
 * Groups a DiffCollection with start and end positions in base and compare; the constructor sets
 * all four positions to -1 and creates an empty collection.
 */
namespace Codice.CM.Client.Differences
{
    public class DifferencesBlock
    {
        public int InitialBasePosition;
        public int EndBasePosition;
        public int InitialComparePosition;
        public int EndComparePosition;
        public DiffCollection Differences;

        public DifferencesBlock()
        {
            InitialBasePosition = -1;
            InitialComparePosition = -1;
            EndBasePosition = -1;
            EndComparePosition = -1;

            Differences = new DiffCollection();
        }
    }
}
