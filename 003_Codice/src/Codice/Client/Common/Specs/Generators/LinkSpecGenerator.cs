/*
 * Parses a link between two repository objects, written "lnk:name#source##destination", into a
 * UserLinkSpec. The text is cut at the first '#' and at the first "##". Each endpoint is turned
 * into an object spec by the caller-supplied delegate, and if either one comes back null, the
 * whole parse returns null.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class LinkSpecGenerator
    {
        /// <summary>
        /// Callback that converts one endpoint string, such as "br:/main", into an object spec. A
        /// null result makes Gen return null.
        /// </summary>
        internal delegate RepObjectSpec GetRepObjectSpec(
            string spec, IUnityOrgResolver unityOrgResolver);

        internal static UserLinkSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver,
            GetRepObjectSpec getRepObjectSpec)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix, LNK_PREFFIX, ref spec))
                return null;

            //"lnk:linkname#srcobj##destobj"

            int iDoubleSepIdx = spec.IndexOf(LNK_LINK_SEP);
            if (iDoubleSepIdx == -1)
                return null;

            int iFirstSepIdx = spec.IndexOf(LNK_DIR_SEP);
            // Equal indexes mean no single '#' comes before "##", so there is no boundary between
            // name and source. For example, "lnk:dep#br:/main##br:/task" has '#' at 7 and "##" at
            // 16, giving name "dep", source "br:/main" and destination "br:/task".
            if (iFirstSepIdx == iDoubleSepIdx)
                return null;

            string sLnkName = spec.Substring(
                LNK_PREFFIX.Length, iFirstSepIdx - LNK_PREFFIX.Length);

            string sSrcSpec = spec.Substring(
                iFirstSepIdx + 1, iDoubleSepIdx - iFirstSepIdx - 1);

            string sDestSpec = spec.Substring(
                iDoubleSepIdx + 2, spec.Length - iDoubleSepIdx - 2);

            RepObjectSpec srcRepSpec = getRepObjectSpec(sSrcSpec, unityOrgResolver);
            if (srcRepSpec == null)
                // could not create object spec from: &sSrcSpec
                return null;

            RepObjectSpec destRepSpec = getRepObjectSpec(sDestSpec, unityOrgResolver);
            if (destRepSpec == null)
                // could not create object spec from: &sDestSpec
                return null;

            UserLinkSpec userLinkSpec = new UserLinkSpec();

            userLinkSpec.lnkName = sLnkName;
            userLinkSpec.srcObj = srcRepSpec;
            userLinkSpec.dstObj = destRepSpec;

            return userLinkSpec;
        }

        internal const string LNK_PREFFIX = "lnk:";
        internal const string LNK_LINK_SEP = "##";
        internal const string LNK_DIR_SEP = "#";
    }
}
