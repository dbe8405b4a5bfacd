// STAND-IN: the repository server's SecurityHandler (IServerSecurityHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class SecurityHandler : IServerSecurityHandler
    {
        public SecurityHandler(Store store)
        {
            mStore = store;
        }

        public void SetPermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetPermissions");
        }

        public void RemovePermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RemovePermissions");
        }

        public void CalculateAcl(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            throw new NotSupportedException("CalculateAcl");
        }

        public void RemoveInheritance(
            uint orgId,
            ObjectInfo obj,
            bool bCopy,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RemoveInheritance");
        }

        public void AddInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("AddInheritance");
        }

        public void ReplaceInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo srcObj,
            ObjectInfo dstObj,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ReplaceInheritance");
        }

        public long SetOwner(
            uint orgId,
            ObjectInfo obj,
            SEID owner,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetOwner");
        }

        public SEID GetOwner(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetOwner");
        }

        public bool CheckPermission(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CheckPermission");
        }

        public SecurityMember[] GetSecurityMembers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSecurityMembers");
        }

        public SecurityMember[] GetUsers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetUsers");
        }

        public SecurityMember[] GetGroups(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetGroups");
        }

        public SecurityMember[] GetGroupMembers(
            uint orgId,
            string name,
            bool solveGroupMembersRecursively,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetGroupMembers");
        }

        public SecurityMember GetSecurityMemberFromName(
            uint orgId,
            string name,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSecurityMemberFromName");
        }

        public SEID[] GetActiveUsers(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetActiveUsers");
        }

        public SEID[] GetInactiveUsers(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetInactiveUsers");
        }

        public int GetMaxUserNumber(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMaxUserNumber");
        }

        public void ActivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ActivateUser");
        }

        public bool IsAdministrator(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("IsAdministrator");
        }

        public void DeactivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeactivateUser");
        }

        public void ChangeUserPassword(
            uint orgId,
            string oldPassword,
            string newPassword,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ChangeUserPassword");
        }

        public OidcSignInInfo GetOidcSignInUrl(
            uint orgId,
            System.Guid state,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetOidcSignInUrl");
        }

        public SamlSignOnInfo GetSamlSignOnInfo(
            uint orGId,
            System.Guid id,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSamlSignOnInfo");
        }

        public SEID GetSEID(
            uint orgId,
            string userName,
            string password,
            SEID user,
            string clientMachine,
            short clientBuildNumber)
        {
            throw new NotSupportedException("GetSEID");
        }

        public string GetNameFromSEID(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetNameFromSEID");
        }

        public string[] GetNamesFromSEIDs(
            uint orgId,
            SEID[] seids,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetNamesFromSEIDs");
        }

        public SEID GetSEIDFromName(
            uint orgId,
            string name,
            bool bIsGroup,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSEIDFromName");
        }

        public SecuredPathInfo CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateSecuredPath");
        }

        public SecuredPathInfo UpdateSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            long[] brIds,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateSecuredPath");
        }

        public IList<SecuredPathInfo> GetSecuredPaths(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSecuredPaths");
        }

        public SecuredPathInfo GetSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSecuredPath");
        }

        public void DeleteSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteSecuredPath");
        }

        public IList<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetAllSecuredPaths");
        }

        public AccessTokenInfo CreateAccessToken(
            uint orgId,
            string description,
            TimeSpan? lifetime,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateAccessToken");
        }

        public List<AccessTokenInfo> ListAccessTokens(
            uint orgId,
            ListAccessTokensOptions options,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ListAccessTokens");
        }

        public SEID RevealAccessToken(
            uint orgId,
            System.Guid accessTokenId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RevealAccessToken");
        }

        public void RevokeAccessToken(
            uint orgId,
            System.Guid accessTokenId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RevokeAccessToken");
        }

        public void AddSeidsToAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("AddSeidsToAccessTokenAllowlist");
        }

        public void RemoveSeidsFromAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RemoveSeidsFromAccessTokenAllowlist");
        }

        public List<SEID> GetAccessTokenAllowlist(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetAccessTokenAllowlist");
        }

        public long GetLastTreesSecurityModifiedTime(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetLastTreesSecurityModifiedTime");
        }

        readonly Store mStore;
    }
}
