/*
 * Tells whether a spec names a concrete revision: any label or branch name is enough; otherwise
 * the changeset text must be non-empty and parse as a long.
 */
namespace Codice.Client.Common.Specs
{
    internal static class HasEspecificRevisionInfo
    {
        internal static bool Check(
            string brName,
            string lbName,
            string csNumber)
        {
            if (!string.IsNullOrEmpty(lbName))
                return true;

            if (!string.IsNullOrEmpty(brName))
                return true;

            if (string.IsNullOrEmpty(csNumber))
                return false;

            long result;
            return IdParser.TryParse(csNumber, out result);
        }
    }
}
