/*
 * Declares server operations on security: permissions and ACL inheritance on objects, ownership,
 * permission checks, user and group lookups, conversion between names and SEIDs, user activation,
 * passwords, single sign-on info, secured paths and access tokens. Object-level calls take an
 * ObjectInfo and often a separate SEID seid for the member an entry applies to, distinct from the
 * trailing SEID user. Only the object, ownership and secured-path calls take a trId; member
 * lookups, user management and access tokens do not.
 */
using System;

using Codice.CM.Common;
using System.Collections.Generic;

namespace Codice.CM.Interfaces
{
    public interface IServerSecurityHandler
    {
        /// <summary>
        /// Takes four Permissions values, granted, denied and their override counterparts, all of
        /// one type, so only argument order distinguishes them.
        /// </summary>
        void SetPermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Guid trId,
            SEID user,
            string clientMachine);

        void RemovePermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns nothing directly; the ACL, the calculated entries and the owner flag come back
        /// through three out parameters that every caller must supply.
        /// </summary>
        void CalculateAcl(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner);

        void RemoveInheritance(
            uint orgId,
            ObjectInfo obj,
            bool bCopy,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// obj and parentAclOwnerObj are both ObjectInfo, as are srcObj and dstObj in
        /// ReplaceInheritance, so the compiler cannot catch them being swapped.
        /// </summary>
        void AddInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions,
            Guid trId,
            SEID user,
            string clientMachine);

        void ReplaceInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo srcObj,
            ObjectInfo dstObj,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a long, while GetOwner hands back the owner as a SEID.
        /// </summary>
        long SetOwner(
            uint orgId,
            ObjectInfo obj,
            SEID owner,
            Guid trId,
            SEID user,
            string clientMachine);

        SEID GetOwner(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine);

        bool CheckPermission(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine);

        SecurityMember[] GetSecurityMembers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine);

        SecurityMember[] GetUsers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine);

        SecurityMember[] GetGroups(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the group as a plain string name rather than a SEID, plus the
        /// solveGroupMembersRecursively flag.
        /// </summary>
        SecurityMember[] GetGroupMembers(
            uint orgId,
            string name,
            bool solveGroupMembersRecursively,
            SEID user,
            string clientMachine);

        SecurityMember GetSecurityMemberFromName(
            uint orgId,
            string name,
            SEID user,
            string clientMachine);

        SEID[] GetActiveUsers(
            uint orgId,
            SEID user,
            string clientMachine);

        SEID[] GetInactiveUsers(
            uint orgId,
            SEID user,
            string clientMachine);

        int GetMaxUserNumber(
            uint orgId,
            SEID user,
            string clientMachine);

        void ActivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        bool IsAdministrator(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        void DeactivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        void ChangeUserPassword(
            uint orgId,
            string oldPassword,
            string newPassword,
            SEID user,
            string clientMachine);

        OidcSignInInfo GetOidcSignInUrl(
            uint orgId,
            System.Guid state,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The first parameter is spelled orGId here; positional calls are unaffected, but callers
        /// using named arguments must write that spelling.
        /// </summary>
        SamlSignOnInfo GetSamlSignOnInfo(
            uint orGId,
            System.Guid id,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a user name and password together with a SEID user, and is the only method here
        /// ending with a short clientBuildNumber.
        /// </summary>
        SEID GetSEID(
            uint orgId,
            string userName,
            string password,
            SEID user,
            string clientMachine,
            short clientBuildNumber);

        string GetNameFromSEID(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        string[] GetNamesFromSEIDs(
            uint orgId,
            SEID[] seids,
            SEID user,
            string clientMachine);

        SEID GetSEIDFromName(
            uint orgId,
            string name,
            bool bIsGroup,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Creation takes path, tag and branch ids, but UpdateSecuredPath accepts only a new brIds
        /// array for an existing secPathId, so path and tag cannot be changed through this
        /// interface.
        /// </summary>
        SecuredPathInfo CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            System.Guid trId,
            SEID user,
            string clientMachine);

        SecuredPathInfo UpdateSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            long[] brIds,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Filters by path, tag and brIds, none of which GetAllSecuredPaths takes.
        /// </summary>
        IList<SecuredPathInfo> GetSecuredPaths(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            System.Guid trId,
            SEID user,
            string clientMachine);

        SecuredPathInfo GetSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void DeleteSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        IList<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        // Access tokens operations

        AccessTokenInfo CreateAccessToken(
            uint orgId,
            string description,
            TimeSpan? lifetime,
            SEID user,
            string clientMachine);

        List<AccessTokenInfo> ListAccessTokens(
            uint orgId,
            ListAccessTokensOptions options,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Access tokens are addressed by a Guid accessTokenId; this call returns a SEID for it,
        /// while RevokeAccessToken returns nothing.
        /// </summary>
        SEID RevealAccessToken(
            uint orgId,
            System.Guid accessTokenId,
            SEID user,
            string clientMachine);

        void RevokeAccessToken(
            uint orgId,
            System.Guid accessTokenId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The allowlist changes in batches: add and remove each take a List&lt;SEID&gt;, and
        /// GetAccessTokenAllowlist returns the same list type.
        /// </summary>
        void AddSeidsToAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine);

        void RemoveSeidsFromAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine);

        List<SEID> GetAccessTokenAllowlist(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns the time as a long and takes no trId, unlike the secured-path calls on the same
        /// repository.
        /// </summary>
        long GetLastTreesSecurityModifiedTime(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);
    }
}
