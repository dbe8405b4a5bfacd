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

        /// <summary>
        /// No member of this stub gives an answer. Each one throws without reading its arguments or
        /// mStore. The repository server's security handler instead resolves owners, permissions,
        /// members and secured paths. So a client call that checks a permission gets an exception
        /// here, not a true or false answer.
        /// </summary>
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

        public SecurityMember GetSecurityMemberFromName(
            uint orgId,
            string name,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSecurityMemberFromName");
        }

        public int GetMaxUserNumber(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMaxUserNumber");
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

        readonly Store mStore;
    }
}
