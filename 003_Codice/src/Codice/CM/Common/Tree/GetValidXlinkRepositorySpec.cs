/*
 * Resolves an xlink's target repository. Each relative flag swaps in the parent's repository name
 * or server; for example, with only RelativeServer set, the xlink's repository name is kept and
 * paired with the parent's server.
 */
namespace Codice.CM.Common.Tree
{
    internal static class GetValidXlinkRepositorySpec
    {
        internal static RepositorySpec Get(Xlink xlink, string parentRepositoryName, string parentRepositoryServer)
        {
            if (!xlink.RelativeRepository && !xlink.RelativeServer)
                return xlink.RepSpec;

            return RepositorySpec.BuildFromNameAndResolvedServer(
                xlink.RelativeRepository ? parentRepositoryName : xlink.RepSpec.Name,
                xlink.RelativeServer ? parentRepositoryServer : xlink.RepSpec.Server);
        }
    }
}
