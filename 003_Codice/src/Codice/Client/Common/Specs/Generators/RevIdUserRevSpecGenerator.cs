/*
 * Builds a RevIdUserRevSpec from a "revid:" body and an optional repository string, matching the
 * body and repspec pieces that RevSpecParser.TryParse produces.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevIdUserRevSpecGenerator
    {
        internal static RevIdUserRevSpec Gen(
            string bodySpec,
            string repSpec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            string sId = ExtractSpecString.ExtractExactId(
                bodySpec, REVISIONID_PREFFIX);

            if (sId == null || sId == string.Empty)
                return null;

            RevIdUserRevSpec result = new RevIdUserRevSpec();

            // A revision id that does not parse, or that equals -1, gives null.
            if (!IdParser.TryParse(sId, out result.RevisionId)
                || result.RevisionId == -1L)
                return null;

            if (string.IsNullOrEmpty(repSpec))
            {
                result.repSpec = defaultRepSpec;
                return result;
            }

            // The repository text may lack "rep:", since the prefix is not forced here. If parsing
            // fails, repSpec is left null and the result is still returned.
            result.repSpec = RepositorySpecGenerator.Parse(
                false, repSpec, defaultServer, unityOrgResolver);
            return result;
        }

        internal const string REVISIONID_PREFFIX = "revid:";
    }
}
