/*
 * Fetches the cloud servers a user can reach, given an email and a password or token, and records
 * which of the user's organizations are Unity organizations. The web call runs inside a non-modal
 * thread waiter. The after-operation delegate then hides progress and reports through INotify. The
 * response variable shared by the two delegates is read only in that second delegate, after the
 * call has finished.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common.WebApi;

namespace Codice.Client.Common.Authentication
{
    public static class GetCloudOrganizations
    {
        public interface INotify
        {
            void CloudOrganizationsRetrieved(List<string> cloudOrganizations);
            void Error(ErrorResponse.ErrorFields error);
        }

        public static void GetOrganizationsInThreadWaiter(
            string email,
            string passwordOrToken,
            IAuthenticationProgressControls progressControls,
            INotify notify,
            WebApi.IPlasticWebRestApi restApi,
            CmConnection cmConnection)
        {
            progressControls.ShowProgress(
                ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.RetrievingOrgsProgress));

            OrganizationsResponse organizationsResponse = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();

            waiter.Execute(
                /*threadOperationDelegate*/ delegate
                {
                    organizationsResponse = restApi.GetCloudServers(
                        BuildWebApiBasicCredentials.FromUserPassword(
                            email, passwordOrToken));
                },
                /*afterOperationDelegate*/ delegate
                {
                    progressControls.HideProgress();

                    // An exception goes to the shared exceptions handler and INotify is not called
                    // at all. A server-side error, by contrast, goes to notify.Error.
                    if (waiter.Exception != null)
                    {
                        Threading.ExceptionsHandler.DisplayException(
                            waiter.Exception);
                        return;
                    }

                    if (organizationsResponse.Error != null)
                    {
                        notify.Error(organizationsResponse.Error);
                        return;
                    }

                    List<string> genesisOrgIds;
                    List<string> slugs;

                    BuildOrganizationSlugs(
                        organizationsResponse.Organizations,
                        organizationsResponse.OrganizationInfo,
                        out genesisOrgIds,
                        out slugs);

                    // Slug data is stored on the connection before listeners are notified, so they
                    // can already use it. The list passed on is CloudServers, not Organizations.
                    cmConnection.SetUnityOrganizationsSlugData(genesisOrgIds, slugs);

                    notify.CloudOrganizationsRetrieved(
                        organizationsResponse.CloudServers);
                });
        }

        /// <summary>
        /// Builds two parallel lists that share an index for an organization's id and its slug.
        /// Example: organizations [a, b, c], where a is type unity with slug s, b has another type
        /// and c has no info, give ids [a] and slugs [s]. Both out lists are always created, so a
        /// null info dictionary yields two empty lists.
        /// </summary>
        public static void BuildOrganizationSlugs(
            List<string> organizations,
            Dictionary<string, OrganizationsResponse.OrganizationInformation> organizationsInfo,
            out List<string> genesisOrgIds,
            out List<string> slugs)
        {
            genesisOrgIds = new List<string>();
            slugs = new List<string>();

            if (organizationsInfo == null)
                return;

            foreach (string orgId in organizations)
            {
                OrganizationsResponse.OrganizationInformation orgInfo;

                if (!organizationsInfo.TryGetValue(orgId, out orgInfo))
                    continue;

                // Ordinal, case-sensitive match on the literal type "unity". An id repeated in
                // organizations is added again.
                if (orgInfo.Type != "unity")
                    continue;

                genesisOrgIds.Add(orgId);
                slugs.Add(orgInfo.Slug);
            }
        }
    }
}
