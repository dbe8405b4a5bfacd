/*
 * Pairs a foreign changeset number with the local changeset created for it; both default to -1,
 * and ToString prints the local one first, e.g. "17 -> 42".
 */
namespace Codice.Client.BaseCommands.Sync
{
    internal class ForeignCsetEquivalence
    {
        internal int ForeignCset = -1;
        internal long LocalCset = -1;

        internal ForeignCsetEquivalence(int foreign, long local)
        {
            ForeignCset = foreign;
            LocalCset = local;
        }

        public override string ToString()
        {
            return string.Format("{0} -> {1}", LocalCset, ForeignCset);
        }
    }
}
