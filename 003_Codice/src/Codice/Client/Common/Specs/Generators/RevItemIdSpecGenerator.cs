/*
 * Builds a RevSpec that addresses an item by numeric id at a branch, label or changeset, using the
 * pieces RevSpecParser.TryParse produces. The repository comes from its text or from
 * defaultRepSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevItemIdSpecGenerator
    {
        internal static RevSpec Gen(
            string body,
            string brName,
            string lbName,
            string csNumber,
            string repSpec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            string sId = ExtractSpecString.ExtractExactId(body, ITEMID_PREFFIX);
            if (sId == null || sId == string.Empty)
                return null;

            // Returns null unless HasEspecificRevisionInfo.Check accepts the branch, label and
            // changeset strings.
            if (!HasEspecificRevisionInfo.Check(brName, lbName, csNumber))
                return null;

            RevSpec result = new RevSpec();

            if (!IdParser.TryParse(sId, out result.itemId)
                || result.itemId == -1L)
                return null;

            result.brName = brName;
            result.lbName = lbName;

            // csNumber may hold a shelve number that RevSpecParser wrote as, for example, "-7". A
            // value that IdParser rejects gives null.
            if (!IdParser.TryParse(csNumber, out result.changesetNumber))
                return null;

            if (string.IsNullOrEmpty(repSpec))
            {
                result.repSpec = defaultRepSpec;
                return result;
            }

            result.repSpec = RepositorySpecGenerator.Parse(
                false, repSpec, defaultServer, unityOrgResolver);
            return result;
        }

        internal const string ITEMID_PREFFIX = "itemid:";
    }
}
