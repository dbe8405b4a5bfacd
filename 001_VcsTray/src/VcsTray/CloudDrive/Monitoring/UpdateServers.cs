/*
 * Keeps a concurrent map from server keys to WorkspacesServerInfo in step with the servers the
 * user can currently reach. Those servers are the configured default server when it is
 * on-premises, plus the cloud servers the web API lists for each stored cloud profile account.
 * AutoUpdateAsync repeats TryUpdateAsync until cancelled, waiting the given period after a
 * successful pass and 200 ms after a failed one. Each pass builds a fresh set of reachable keys,
 * adds missing map entries, profiles and access tokens, then removes entries whose keys were not
 * seen and deletes their workspaces. SyncStatus is marked as updating for the whole pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.Common;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticGui;
using PlasticPipe;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static partial class UpdateServers
    {
        /// <summary>
        /// Runs until the token is cancelled. A cancellation raised inside Task.Delay surfaces as
        /// OperationCanceledException and is only logged at debug level. Any other exception that
        /// escapes ends the loop for good and is passed to syncErrorListener, unless cancellation
        /// was already requested.
        /// </summary>
        internal static async Task AutoUpdateAsync(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
            TimeSpan updateOrganizationsPeriod,
            SyncStatus syncStatus,
            string cloudDriveRootPath,
            IPlasticWebRestApi restApi,
            IOrganizationsUpdateListener organizationsUpdateListener,
            ISyncErrorListener syncErrorListener,
            CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool isUpdateSuccessful = await TryUpdateAsync(
                        indexedServerInfos,
                        syncStatus,
                        cloudDriveRootPath,
                        restApi,
                        organizationsUpdateListener,
                        cancellationToken).ConfigureAwait(false);

                    // After a good pass the loop waits the full period, so servers are refreshed
                    // once per updateOrganizationsPeriod rather than continuously.
                    if (isUpdateSuccessful)
                    {
                        await Task.Delay(updateOrganizationsPeriod, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // On a failed pass there is no point waiting to retry if the loop is already
                    // being stopped.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // retry again in 200ms
                    await Task.Delay(TimeSpan.FromMilliseconds(200),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                mLog.Debug("Auto-update servers was canceled");
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Auto-update servers stopped due to error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);

                // Errors that arrive while shutting down are logged but not reported as sync
                // failures.
                if (cancellationToken.IsCancellationRequested)
                    return;

                await syncErrorListener.OnSyncFailedAsync(ex);
            }
        }

        /// <summary>
        /// Returns false when a cancellation checkpoint is hit, when cloud discovery fails, or when
        /// an exception is thrown (logged here and not rethrown). The finally block pairs
        /// EndUpdatingServers with the StartUpdatingServers call on every exit path, including
        /// early returns.
        /// </summary>
        internal static async Task<bool> TryUpdateAsync(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            SyncStatus syncStatus,
            string cloudDriveRootPath,
            IPlasticWebRestApi restApi,
            IOrganizationsUpdateListener organizationsUpdateListener,
            CancellationToken cancellationToken)
        {
            syncStatus.StartUpdatingServers();

            try
            {
                // Collects every server key confirmed reachable in this pass; any key in
                // indexedServersInfo that does not end up here is treated as out of date.
                HashSet<string> servers = new HashSet<string>();
                List<ServerProfile> cloudProfiles = GetCloudProfiles();

                if (cancellationToken.IsCancellationRequested)
                    return false;

                AddNewOnPremisesServerFromDefaultServerIfNeeded(indexedServersInfo, servers);

                if (cancellationToken.IsCancellationRequested)
                    return false;

                // Stopping here when discovery fails keeps GetOutOfDateServers from treating
                // servers that simply were not listed this time as removed, which would delete
                // their workspaces.
                if (!TryAddNewCloudServers(cloudProfiles, indexedServersInfo, servers, restApi, cancellationToken))
                {
                    return false;
                }

                List<string> outOfDateServers = GetOutOfDateServers(indexedServersInfo, servers);

                if (cancellationToken.IsCancellationRequested)
                    return false;

                // Nothing to delete: the sync time is recorded, but the organizations listener is
                // not notified.
                if (outOfDateServers.Count == 0)
                {
                    syncStatus.SetLastOrganizationsSyncUtcDateTime(DateTime.UtcNow);
                    return true;
                }

                // The listener below is called only after keys were found out of date, with
                // organizations recomputed from the map as it stands after deletion.
                await DeleteOutOfDateServersAsync(
                    outOfDateServers,
                    indexedServersInfo,
                    cloudDriveRootPath,
                    syncStatus,
                    cancellationToken).ConfigureAwait(false);

                syncStatus.SetLastOrganizationsSyncUtcDateTime(DateTime.UtcNow);

                organizationsUpdateListener.OnOrganizationsUpdated(
                    GetOrganizationsWithWorkspaces.Get(indexedServersInfo));

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating the servers: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);

                return false;
            }
            finally
            {
                syncStatus.EndUpdatingServers();
            }
        }

        /// <summary>
        /// Compares the map's keys against the set with the set's default comparer, which is
        /// ordinal and case-sensitive. For example, map keys {A, B} and servers {A} give [B].
        /// </summary>
        static List<string> GetOutOfDateServers(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            HashSet<string> servers)
        {
            List<string> deletedServerKeys = new List<string>();
            foreach (string serverKey in indexedServersInfo.Keys)
            {
                if (servers.Contains(serverKey))
                    continue;

                deletedServerKeys.Add(serverKey);
            }

            return deletedServerKeys;
        }

        /// <summary>
        /// Only an on-premises default server is handled here. Cloud and local-only defaults are
        /// left to TryAddNewCloudServerFromDefaultIfNeeded.
        /// </summary>
        static void AddNewOnPremisesServerFromDefaultServerIfNeeded(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            HashSet<string> servers)
        {
            string defaultServer = ClientConfig.Get().GetDefaultServer();

            PlasticServer plasticSpecServer = CmConnection.Get().GetBuildPlasticServer().FromString(defaultServer);
            if (plasticSpecServer.IsCloud || plasticSpecServer.IsLocalOnly)
                return;

            servers.Add(defaultServer);

            TryAddServerInfoIfMissing(defaultServer, indexedServersInfo);
        }

        /// <summary>
        /// profilesByServer is case-insensitive. Two profiles whose servers differ only by case
        /// make ToDictionary throw, and TryUpdateAsync then logs the pass as failed. Tokens already
        /// queried are shared through usedWebApiTokens across every account.
        /// </summary>
        static bool TryAddNewCloudServers(
            List<ServerProfile> cloudProfiles,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            HashSet<string> servers,
            IPlasticWebRestApi restApi,
            CancellationToken cancellationToken)
        {
            var profilesByServer = cloudProfiles.ToDictionary(
                profile => profile.Server,
                profile => profile,
                StringComparer.OrdinalIgnoreCase);

            var cloudProfilesByServerGroupedByAccount = GetCloudProfilesByServerGroupedByAcccount(cloudProfiles);
            var usedWebApiTokens = new HashSet<string>();

            // The default account is processed first and removed from the grouped dictionary, so
            // the loop below does not query it a second time.
            bool success = TryAddNewCloudServerFromDefaultIfNeeded(
                cloudProfilesByServerGroupedByAccount,
                profilesByServer,
                usedWebApiTokens,
                indexedServersInfo,
                servers,
                restApi,
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            foreach (var profileAccount in cloudProfilesByServerGroupedByAccount.Keys)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // Using &= keeps processing the remaining accounts after one fails, while still
                // reporting overall failure. For example, results true, false, true give false.
                success &= TryAddNewCloudServersFromAccount(
                    cloudProfilesByServerGroupedByAccount[profileAccount],
                    profilesByServer,
                    usedWebApiTokens,
                    indexedServersInfo,
                    servers,
                    restApi,
                    cancellationToken);
            }

            return success;
        }

        /// <summary>
        /// Tries each profile of one account in turn. Profiles that yield no token, or a token
        /// already used, are skipped. Any later profile whose server list is fetched replaces the
        /// earlier one, so the last working profile supplies both the list and the working mode for
        /// new profiles. Returns false when no profile worked.
        /// </summary>
        static bool TryAddNewCloudServersFromAccount(
            Dictionary<string, ServerProfile> accountProfilesByServer,
            Dictionary<string, ServerProfile> profilesByServer,
            HashSet<string> usedWebApiTokens,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            HashSet<string> servers,
            IPlasticWebRestApi restApi,
            CancellationToken cancellationToken)
        {
            ServerProfile validProfile = null;
            HashSet<string> accountCloudServers = null;

            foreach (var profile in accountProfilesByServer.Values)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // The connection check is done only for specific servers; the "*@cloud" wildcard
                // is not a single server to connect to.
                if (!IsAnyCloudServer(profile.Server))
                    EnsureFreshToken(profile.Server);

                string webApiToken = CmConnection.Get().BuildWebApiTokenForCloudEditionForUser(
                    profile.Server,
                    profile.WorkingMode,
                    profile.SecurityConfig);

                if (string.IsNullOrEmpty(webApiToken))
                    continue;

                // HashSet.Add returns false for a token already queried earlier in this pass, so
                // the same web API call is not made twice.
                if (!usedWebApiTokens.Add(webApiToken))
                    continue;

                if (!TryGetCloudServers(webApiToken, restApi, out HashSet<string> profileCloudServers))
                    continue;

                validProfile = profile;
                accountCloudServers = profileCloudServers;
            }

            if (cancellationToken.IsCancellationRequested)
                return false;

            if (validProfile == null)
                return false;

            ProfileManager profileManager = CmConnection.Get().GetProfileManager();

            // Profiles for servers the account no longer lists are deleted before the new list is
            // walked.
            RemoveOutOfDateProfiles(
                accountProfilesByServer, profilesByServer, accountCloudServers, profileManager);

            // An empty list means the account has no cloud servers, which still counts as success.
            if (accountCloudServers.Count == 0)
                return true;

            string tempAuthToken = null;
            string tempSEIDdata = null;
            string tempUserName = null;

            foreach (var server in accountCloudServers)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // A false result means another account already claimed this server in this pass,
                // so it keeps the first account's profile and token.
                if (!servers.Add(server))
                    continue;

                TryAddServerInfoIfMissing(server, indexedServersInfo);

                // An existing profile means the server is already set up, so no new profile or
                // token is saved.
                if (profilesByServer.ContainsKey(server))
                    continue;

                if (!profileManager.TryAddProfileIfMissingForServer(
                        ProfileManager.CreateProfile(server, validProfile.WorkingMode, validProfile.SecurityConfig)))
                    continue;

                // Access tokens are saved only for the OIDC, SAML and SSO working modes that
                // IsTokenNeeded accepts.
                if (!IsTokenNeeded(validProfile.WorkingMode))
                    continue;

                // The user's credentials are looked up once, on the first server that needs them,
                // and reused for every later new server of this account.
                if (tempAuthToken == null)
                {
                    UserInfo.IUserInfoRetriever userInfoRetriever = UserInfoRetriever.CreateFromSecurityConfig(
                        validProfile.Server, validProfile.WorkingMode, validProfile.SecurityConfig, CmConnection.Get());

                    SEID SEID = userInfoRetriever.GetCurrentUser();
                    tempSEIDdata = SEID.Data;
                    tempAuthToken = SEID.Password;
                    tempUserName = userInfoRetriever.GetNameFromSEID(SEID);
                }

                CmConnection.Get().SaveAccessToken(server, tempUserName, tempAuthToken, tempSEIDdata);
            }

            return true;
        }

        /// <summary>
        /// Does nothing and returns true when the default server is on-premises, or when no web API
        /// token can be built for the client's configured account. Returns false only on
        /// cancellation or when the server list cannot be fetched.
        /// </summary>
        static bool TryAddNewCloudServerFromDefaultIfNeeded(
            Dictionary<ProfileAccount, Dictionary<string, ServerProfile>> profilesByAccount,
            Dictionary<string, ServerProfile> profilesByServer,
            HashSet<string> usedWebApiTokens,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            HashSet<string> servers,
            IPlasticWebRestApi restApi,
            CancellationToken cancellationToken)
        {
            string defaultServer = ClientConfig.Get().GetDefaultServer();

            PlasticServer plasticSpecServer = CmConnection.Get().GetBuildPlasticServer().FromString(defaultServer);
            if (!plasticSpecServer.IsCloud && !plasticSpecServer.IsLocalOnly)
                return true;

            if (!IsAnyCloudServer(defaultServer))
                EnsureFreshToken(defaultServer);

            ClientConfigData clientConfigData = ClientConfig.Get().GetClientConfigData();

            var profileAccount = new ProfileAccount(
                SEIDWorkingModeConverter.GetEnumWorkingMode(clientConfigData.WorkingMode),
                clientConfigData.SecurityConfig);

            string webApiToken = CmConnection.Get().BuildWebApiTokenForCloudEditionForUser(
                defaultServer, profileAccount.WorkingMode, profileAccount.SecurityConfig);

            if (string.IsNullOrEmpty(webApiToken))
                return true;

            // The configured account may have no stored profiles. An empty dictionary then makes
            // RemoveOutOfDateProfiles a no-op.
            if (!profilesByAccount.TryGetValue(
                    profileAccount, out Dictionary<string, ServerProfile> accountProfilesByServer))
                accountProfilesByServer = new Dictionary<string, ServerProfile>(0);

            if (cancellationToken.IsCancellationRequested)
                return false;

            if (!TryGetCloudServers(webApiToken, restApi, out HashSet<string> accountCloudServers))
                return false;

            if (cancellationToken.IsCancellationRequested)
                return false;

            ProfileManager profileManager = CmConnection.Get().GetProfileManager();

            RemoveOutOfDateProfiles(
                accountProfilesByServer, profilesByServer, accountCloudServers, profileManager);

            // Removing the account prevents TryAddNewCloudServers from processing it again in its
            // loop.
            profilesByAccount.Remove(profileAccount);

            if (accountCloudServers.Count == 0)
                return true;

            string tempAuthToken = null;
            string tempSEIDdata = null;
            string tempUserName = null;

            foreach (var server in accountCloudServers)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                if (!servers.Add(server))
                    continue;

                TryAddServerInfoIfMissing(server, indexedServersInfo);

                if (profilesByServer.ContainsKey(server))
                    continue;

                if (!profileManager.TryAddProfileIfMissingForServer(
                        ProfileManager.CreateProfile(server, profileAccount.WorkingMode, profileAccount.SecurityConfig)))
                    continue;

                if (!IsTokenNeeded(profileAccount.WorkingMode))
                    continue;

                // Unlike the per-account path, credentials come from the current user's SEID, and
                // the user name is fetched separately.
                if (tempAuthToken == null)
                {
                    SEID SEID = UserInfo.Get().GetCurrentSEID();
                    tempSEIDdata = SEID.Data;
                    tempAuthToken = SEID.Password;
                }

                if (tempUserName == null)
                    tempUserName = UserInfo.Get().GetCurrentUserName();

                CmConnection.Get().SaveAccessToken(server, tempUserName, tempAuthToken, tempSEIDdata);
            }

            return true;
        }

        /// <summary>
        /// True only for OIDC, SAML and SSO working modes; every other mode gets a profile but no
        /// saved token.
        /// </summary>
        static bool IsTokenNeeded(SEIDWorkingMode workingMode)
        {
            return workingMode == SEIDWorkingMode.OIDCWorkingMode
                || workingMode == SEIDWorkingMode.SAMLWorkingMode
                || workingMode == SEIDWorkingMode.SSOWorkingMode;
        }

        static void RemoveOutOfDateProfiles(
            Dictionary<string, ServerProfile> accountProfilesByServer,
            Dictionary<string, ServerProfile> profilesByServer,
            HashSet<string> accountCloudServers,
            ProfileManager profileManager)
        {
            var outOfDateAccountProfiles = new List<ServerProfile>();

            foreach (var profile in accountProfilesByServer.Values)
            {
                if (IsAnyCloudServer(profile.Server))
                    continue;

                if (accountCloudServers.Contains(profile.Server))
                    continue;

                outOfDateAccountProfiles.Add(profile);
            }

            if (outOfDateAccountProfiles.Count == 0)
                return;

            foreach (var outOfDateProfile in outOfDateAccountProfiles)
            {
                accountCloudServers.Remove(outOfDateProfile.Server);
                profilesByServer.Remove(outOfDateProfile.Server);
                profileManager.TryDeleteProfile(outOfDateProfile);
            }
        }

        static bool IsAnyCloudServer(string server)
        {
            return server.Equals("*@cloud", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The ContainsKey check avoids creating a WorkspacesServerInfo when the key exists. TryAdd
        /// still returns false if another thread added the key in between.
        /// </summary>
        static bool TryAddServerInfoIfMissing(string server, ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo)
        {
            if (indexedServersInfo.ContainsKey(server))
                return false;

            return indexedServersInfo.TryAdd(server, new WorkspacesServerInfo(server));
        }

        /// <summary>
        /// On an API error or an exception, the error is logged, cloudServers is null and the
        /// result is false. On success, organization slugs are updated, then the listed servers are
        /// returned as a case-insensitive set.
        /// </summary>
        static bool TryGetCloudServers(
            string webApiToken, IPlasticWebRestApi restApi, out HashSet<string> cloudServers)
        {
            try
            {
                OrganizationsResponse organizationResponse = restApi.GetCloudServers(webApiToken);

                if (organizationResponse.Error != null)
                {
                    mLog.ErrorFormat("Error getting the user organizations (errorcode:{0}): {1}",
                        organizationResponse.Error.ErrorCode, organizationResponse.Error.Message);

                    cloudServers = null;
                    return false;
                }

                UpdateCloudOrganizationSlugs.For(PlasticGui.Plastic.API, organizationResponse);

                cloudServers = new HashSet<string>(organizationResponse.CloudServers, StringComparer.OrdinalIgnoreCase);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error getting the user organizations: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);

                cloudServers = null;
                return false;
            }
        }

        /// <summary>
        /// Each entry is taken out of the map before its workspaces are deleted. The entry's
        /// UpdateSemaphore is disposed only when that deletion reports success. Cancellation stops
        /// the loop between servers.
        /// </summary>
        static async Task DeleteOutOfDateServersAsync(
            List<string> deletedServers,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo,
            string cloudDriveRootPath,
            SyncStatus syncStatus,
            CancellationToken cancellationToken)
        {
            foreach (var server in deletedServers)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (!indexedServersInfo.TryRemove(server, out WorkspacesServerInfo serverInfo))
                    continue;

                if (!await UpdateWorkspaceLists.TryDeleteWorkspacesForServerAsync(
                        serverInfo,
                        cloudDriveRootPath,
                        syncStatus,
                        cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                serverInfo.UpdateSemaphore.Dispose();
                serverInfo = null;
            }
        }

        /// <summary>
        /// Groups profiles by working mode and security config through
        /// ProfileAccountEqualityComparer. Each group maps servers case-insensitively, so a later
        /// profile for the same server replaces the earlier one.
        /// </summary>
        static Dictionary<ProfileAccount, Dictionary<string, ServerProfile>> GetCloudProfilesByServerGroupedByAcccount(
            List<ServerProfile> cloudProfiles)
        {
            var accountProfilesByServer = new Dictionary<ProfileAccount, Dictionary<string, ServerProfile>>(
                ProfileAccountEqualityComparer.Default);

            foreach (var cloudProfile in cloudProfiles)
            {
                var profileAccount = new ProfileAccount(cloudProfile.WorkingMode, cloudProfile.SecurityConfig);

                if (!accountProfilesByServer.TryGetValue(
                        profileAccount, out Dictionary<string, ServerProfile> profilesByServer))
                {
                    profilesByServer = new Dictionary<string, ServerProfile>(StringComparer.OrdinalIgnoreCase);
                    accountProfilesByServer[profileAccount] = profilesByServer;
                }

                profilesByServer[cloudProfile.Server] = cloudProfile;
            }

            return accountProfilesByServer;
        }

        /// <summary>
        /// Keeps only persistent profiles whose IsCloud reports true, in the profile manager's
        /// order.
        /// </summary>
        static List<ServerProfile> GetCloudProfiles()
        {
            List<ServerProfile> cloudProfiles = new List<ServerProfile>();

            foreach (var profile in CmConnection.Get().GetProfileManager().GetPersistentProfiles())
            {
                if (!profile.IsCloud())
                    continue;

                cloudProfiles.Add(profile);
            }

            return cloudProfiles;
        }

        /// <summary>
        /// Failures are logged and swallowed, so the caller still goes on to build the web API
        /// token.
        /// </summary>
        static void EnsureFreshToken(string server)
        {
            try
            {
                Plastic.API.CheckServerConnection(server);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot check connection with server {0}: {1}{2}{3}",
                    server, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Identifies an account by the pair of working mode and security config, and is used as
        /// the grouping key for profiles.
        /// </summary>
        readonly struct ProfileAccount
        {
            internal readonly SEIDWorkingMode WorkingMode;
            internal readonly string SecurityConfig;

            internal ProfileAccount(SEIDWorkingMode workingMode, string securityConfig)
            {
                WorkingMode = workingMode;
                SecurityConfig = securityConfig;
            }
        }

        partial class ProfileAccountEqualityComparer : IEqualityComparer<ProfileAccount>
        {
            /// <summary>
            /// SecurityConfig is compared with string ==, which is ordinal and case-sensitive; null
            /// equals only null.
            /// </summary>
            public bool Equals(ProfileAccount x, ProfileAccount y)
            {
                return x.WorkingMode == y.WorkingMode
                    && x.SecurityConfig == y.SecurityConfig;
            }

            /// <summary>
            /// Shared instance passed to the grouping dictionary in
            /// GetCloudProfilesByServerGroupedByAcccount.
            /// </summary>
            internal static readonly ProfileAccountEqualityComparer Default = new ProfileAccountEqualityComparer();
        }

        /// <summary>
        /// Logger shared by every method here, under the "CloudDrive" name.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
