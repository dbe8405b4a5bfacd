/*
 * Builds an ItemSpec from either an item path or a numeric item id. It then attaches the
 * repository taken from the same text or from the defaults.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ItemSpecGenerator
    {
        //Example "item:/path/to/item/itemname@rep:testrepName@repserver:tcp:host:port" -> parsed
        //Example "itemid:123456@rep:testrepName@repserver:tcp:host:port" -> parsed
        internal static ItemSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix, ITEM_PREFFIX, ref spec))
                return null;

            ItemSpec itemSpec = new ItemSpec();

            // The search covers the whole text. A bare "itemid:123" does not start with "item:",
            // so with bForcePreffix false it becomes "item:itemid:123" and still lands here. With
            // bForcePreffix true, such text was already rejected above.
            if (!spec.IndexOf(ITEMID_PREFFIX).Equals(-1))
            {
                string sId = ExtractSpecString.ExtractId(spec, ITEMID_PREFFIX);

                if (string.IsNullOrEmpty(sId))
                    return null;

                // An id that fails to parse, or that equals -1, gives null.
                if (!IdParser.TryParse(sId, out itemSpec.itemId)
                    || itemSpec.itemId == -1L)
                    return null;
            }
            else
            {
                itemSpec.path = ExtractSpecString.Extract(spec, ITEM_PREFFIX);
            }

            itemSpec.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            return itemSpec;
        }

        internal const string ITEM_PREFFIX = "item:";
        internal const string ITEMID_PREFFIX = "itemid:";
    }
}
