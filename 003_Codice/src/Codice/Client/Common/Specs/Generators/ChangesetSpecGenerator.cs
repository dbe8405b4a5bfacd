/*
 * Parses changeset text into a ChangesetSpec carrying a number, or into a GuidChangesetSpec when
 * the text after "cs:" is not a long. Any "@br:..." qualifier is cut out before the repository and
 * number are read, so it never reaches the repository parser. Null or empty input returns null.
 */
using System;
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ChangesetSpecGenerator
    {
        //Example "cs:12@rep:testrepName@repserver:tcp:host:port" -> parsed
        internal static ChangesetSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (spec == null || spec == "")
                return null;

            if (!SpecPreffixChecker.Check(
                    bForcePreffix, CS_PREFFIX, ref spec))
                return null;

            // Removes the branch segment up to the next '@'. For example, "cs:12@br:/main@rep:r"
            // becomes "cs:12@rep:r", and "cs:12@br:/main" becomes "cs:12".
            int iBrPos = spec.IndexOf("@" + BR_PREFFIX);
            if (iBrPos != -1)
            {
                int iServerPos = spec.IndexOf("@", iBrPos + 1);
                if (iServerPos == -1)
                    spec = spec.Substring(0, iBrPos);
                else
                    spec = spec.Substring(0, iBrPos) +
                        spec.Substring(iServerPos);
            }

            RepositorySpec repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            string csSpecNum = ExtractSpecString.Extract(spec, CS_PREFFIX);

            if (csSpecNum == null)
                return null;

            ChangesetSpec retChangeset = new ChangesetSpec();

            retChangeset.repSpec = repSpec;

            // Numeric text is tried first; only non-numeric text is tried as a GUID. If both fail,
            // the method returns null.
            if (long.TryParse(csSpecNum, out retChangeset.csNumber))
                return retChangeset;

            GuidChangesetSpec guidChangeset = new GuidChangesetSpec();

            if (!TryParseGuid(csSpecNum, out guidChangeset.csGuid))
                return null;

            guidChangeset.repSpec = repSpec;
            return guidChangeset;
        }

        /// <summary>
        /// Wraps the Guid constructor and turns any exception it throws into false, with Guid.Empty
        /// in result. BranchSpecGenerator relies on this too.
        /// </summary>
        internal static bool TryParseGuid(
            string identifier,
            out System.Guid result)
        {
            try
            {
                result = new System.Guid(identifier);
                return true;
            }
            catch
            {
                result = System.Guid.Empty;
                return false;
            }
        }

        internal const string BR_PREFFIX = "br:";
        internal const string CS_PREFFIX = "cs:";
    }
}
