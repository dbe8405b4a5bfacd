/*
 * Pairs a foreign reference name with a changeset id through read-only properties. Only code in
 * the same assembly can create one, and the shown members never change either value after
 * construction.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public class TranslatedForeignReference
    {
        public string Reference
        {
            get { return mReference; }
        }
        public long CsetId
        {
            get { return mCsetId; }
        }

        internal TranslatedForeignReference(
            string reference, long csetId)
        {
            mReference = reference;
            mCsetId = csetId;
        }

        string mReference;
        long mCsetId;
    }
}
