using System.Collections.Generic;

using Codice.Client.Common.WebApi.Responses;

namespace PlasticGui
{
    /// <summary>
    /// Keeps the slugs of the user's organizations of the kind named by slug, as the web API
    /// lists them, so their servers can be named by slug.
    /// </summary>
    public static class UpdateCloudOrganizationSlugs
    {
        public static void For(IPlasticAPI api, OrganizationsResponse organizationsResponse)
        {
            if (organizationsResponse.OrganizationInfo == null)
                return;

            List<string> genesisOrgIds = new List<string>();
            List<string> slugs = new List<string>();

            foreach (OrganizationsResponse.OrganizationInformation info in
                organizationsResponse.OrganizationInfo.Values)
            {
                if (info.Type != OrganizationsResponse.OrganizationInformation.ORGANIZATION_TYPE_UNITY)
                    continue;

                if (string.IsNullOrEmpty(info.GenesisOrganizationId) || string.IsNullOrEmpty(info.Slug))
                    continue;

                genesisOrgIds.Add(info.GenesisOrganizationId);
                slugs.Add(info.Slug);
            }

            if (genesisOrgIds.Count == 0)
                return;

            api.AddOrganizationSlugs(genesisOrgIds, slugs);
        }
    }
}
