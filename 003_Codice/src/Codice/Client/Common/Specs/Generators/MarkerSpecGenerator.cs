/*
 * Parses label text such as "lb:name" into a MarkerSpec. The repository is resolved from the text
 * or the defaults, and the label name is read after the prefix.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class MarkerSpecGenerator
    {
        //Example "lb:labelName@rep:testrepName@repserver:tcp:host:port" -> parsed
        internal static MarkerSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            // A bare "name" becomes "lb:name" unless bForcePreffix is set. In that case,
            // unprefixed text returns null, and null text always does.
            if(!SpecPreffixChecker.Check(
                   bForcePreffix, LABEL_PREFFIX, ref spec))
                return null;

            if (!spec.StartsWith(LABEL_PREFFIX))
                return null;

            MarkerSpec retLabel = new MarkerSpec();

            retLabel.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            retLabel.markerName = ExtractSpecString.Extract(
                spec, LABEL_PREFFIX);

            return retLabel;
        }

        internal const string LABEL_PREFFIX = "lb:";
    }
}
