using System.Collections.Generic;

namespace Codice.Client.Common
{
    public interface IUnityOrgCache
    {
        bool TryGetIdFromSlug(string slug, out string genesisOrgId);
        bool TryGetSlugFromId(string genesisOrgId, out string slug);
        void AddEntry(string genesisOrgId, string slug);
        void AddEntries(IList<string> genesisOrgIds, IList<string> slugs);
    }
}
