/*
 * Normalizes spec text so that it starts with a given prefix, rejecting null text and, when the
 * prefix is required, unprefixed text.
 */
namespace Codice.Client.Common.Specs
{
    internal static class SpecPreffixChecker
    {
        internal static bool Check(
            bool bForcePreffix,
            string preffix,
            ref string spec)
        {
            if (spec == null)
                return false;

            bool bStartWithPreffix = spec.StartsWith(preffix);
            if (bStartWithPreffix)
                return true;

            if (bForcePreffix)
                return false;

            // For example, prefix "br:" turns "main" into "br:main" through the ref parameter.
            spec = preffix + spec;
            return true;
        }
    }
}
