/*
 * Pairs a depot path with a revision number; both fields are fixed at construction.
 */
namespace Codice.Foreign.P4
{
    public struct P4RevisionSpec
    {
        public P4RevisionSpec(string depotPath, int rev)
        {
            DepotPath = depotPath;
            Rev = rev;
        }

        public readonly string DepotPath;
        public readonly int Rev;
    }
}
