/*
 * Turns a selector's repository string into display form, but only for specs whose server yields a
 * cloud organization id. A string that fails to parse, or one on any other server, is returned
 * unchanged.
 */
using Codice.Client.Common;
using Codice.Client.Common.Specs.Generators;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class GetSelectorRepositoryForDisplay
    {
        public static string FromSelectorName(string selectorRepository)
        {
            RepositorySpec repSpec = RepositorySpecGenerator.Parse(false, selectorRepository, null, null);

            if (repSpec == null || !CloudServer.TryGetGenesisOrgId(
                repSpec.Server, out string orgId))
                return selectorRepository;

            return RepositorySpecExtensions.ToDisplayString(repSpec);
        }
    }
}
