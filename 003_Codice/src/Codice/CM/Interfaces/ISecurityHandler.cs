/*
 * Declares access control and identity calls. It covers per-object permissions for a SEID, ACL
 * calculation and inheritance, ownership, user and group lookup, user activation, password change,
 * sign-in information, name and SEID conversion, secured paths, access tokens and their allowlist.
 * Object-level calls take an ObjectInfo rather than a RepId. Secured-path calls take a RepId.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ISecurityHandler
    {
        /// <summary>
        /// Takes four separate Permissions values: granted, denied, and the override granted and
        /// override denied.
        /// </summary>
        void SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied);

        void RemovePermissions(ObjectInfo obj, SEID seid);

        /// <summary>
        /// Returns its results through three out parameters: the AclInfo, the calculated AclEntry
        /// array and an owner flag.
        /// </summary>
        void CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out Boolean bIsOwner);

        /// <summary>
        /// RemoveInheritance takes a bCopy flag. AddInheritance takes the parent ACL owner object
        /// and a bClearPermissions flag.
        /// </summary>
        void RemoveInheritance(ObjectInfo obj, Boolean bCopy);

        void AddInheritance(
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            Boolean bClearPermissions);

        /// <summary>
        /// Takes the object plus a source and destination ObjectInfo.
        /// </summary>
        void ReplaceInheritance(
            ObjectInfo obj,
            ObjectInfo srcObj,
            ObjectInfo dstObj);

        /// <summary>
        /// SetOwner returns a long. GetOwner returns a SEID.
        /// </summary>
        long SetOwner(ObjectInfo obj, SEID owner);
        SEID GetOwner(ObjectInfo obj);
        Boolean CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions);

        /// <summary>
        /// given a pattern  to search. It will return an array of securityMembers
        /// </summary>
        /// <param name="pattern">it wil search for the pat tern in getting groups and users</param>

        SecurityMember[] GetSecurityMembers(string pattern);

        /// <summary>
        /// Users and groups are searched separately by pattern, besides the combined
        /// GetSecurityMembers.
        /// </summary>
        SecurityMember[] GetUsers(string pattern);
        SecurityMember[] GetGroups(string pattern);

        /// <param name="name">group name.</param>
        /// <param name="solveGroupMembersRecursively"> get the members of a group recirsively.</param>
        SecurityMember[] GetGroupMembers(string name, Boolean solveGroupMembersRecursively);

        SecurityMember GetSecurityMemberFromName(string name);

        SEID[] GetActiveUsers();
        SEID[] GetInactiveUsers();
        int GetMaxUserNumber();
        void ActivateUser(SEID seid);
        Boolean IsAdministrator(SEID seid);
        void DeactivateUser(SEID seid);
        void ChangeUserPassword(string oldPassword, string newPassword);
        OidcSignInInfo GetOidcSignInUrl(Guid state);
        SamlSignOnInfo GetSamlSignOnInfo(Guid id);
        /// <summary>
        /// Resolves a user name and password to a SEID.
        /// </summary>
        SEID GetSEID(string user, string password);
        string GetNameFromSEID(SEID seid);
        string[] GetNamesFromSEIDs(SEID[] seids);
        /// <summary>
        /// The bIsGroup flag chooses between user and group names.
        /// </summary>
        SEID GetSEIDFromName(string name, bool bIsGroup);

        /// <summary>
        /// Secured paths are made from a path, a tag and an array of branch ids. Update changes
        /// only the branch ids of an existing secured path id.
        /// </summary>
        SecuredPathInfo CreateSecuredPath(RepId repId, string path, string tag, long[] brIds);

        SecuredPathInfo UpdateSecuredPath(RepId repId, long secPathId, long[] brIds);

        IList<SecuredPathInfo> GetSecuredPaths(
            RepId repId, string path, string tag, long[] brIds);

        SecuredPathInfo GetSecuredPath(RepId repId, long secPathId);

        void DeleteSecuredPath(RepId repId, long secPathId);

        IList<SecuredPathInfo> GetAllSecuredPaths(RepId repId);

        /// <summary>
        /// The lifetime is a nullable TimeSpan, so it can be omitted.
        /// </summary>
        AccessTokenInfo CreateAccessToken(string description, TimeSpan? lifetime);

        List<AccessTokenInfo> ListAccessTokens(ListAccessTokensOptions options);

        /// <summary>
        /// Takes an access token Guid and returns a SEID.
        /// </summary>
        SEID RevealAccessToken(Guid accessTokenId);

        void RevokeAccessToken(Guid accessTokenId);

        /// <summary>
        /// The allowlist is changed by adding or removing lists of SEID values, and read back as a
        /// List&lt;SEID&gt;.
        /// </summary>
        void AddSeidsToAccessTokenAllowlist(List<SEID> seid);

        void RemoveSeidsFromAccessTokenAllowlist(List<SEID> seid);

        List<SEID> GetAccessTokenAllowlist();

        /// <summary>
        /// Returns a long for one repository.
        /// </summary>
        long GetLastTreesSecurityModifiedTime(RepId repId);
    }
}
