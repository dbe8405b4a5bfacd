/*
 * Client-side operations on a repository's secured paths. It creates, updates, deletes and lists
 * them through the security handler that CmConnection returns for the repository's server, and
 * applies ACL permissions through AclCmdImpl. Creation validates the path and tag before any
 * server call, creates the object, and applies permissions when they are given, deleting the new
 * object if that step fails. An update reaches the server only when the branch id set changes,
 * then optionally reapplies permissions. Lookup by path tries the server's filtered query first,
 * then falls back to listing every secured path and filtering on the client.
 */
namespace Codice.Client.BaseCommands.Acl
{
    public class SecuredPathCmdImpl : CmdImpl
    {
        public SecuredPathCmdImpl(Codice.Client.Commands.ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Returns null, without touching permissions, when the server returns no secured path. A
        /// null aclParams returns the new object with permissions untouched.
        /// </summary>
        public Codice.CM.Common.SecuredPathInfo CreateSecuredPath(
            Codice.CM.Common.RepositoryInfo repInfo,
            string path,
            string tag,
            long[] brIds,
            AclParams aclParams)
        {
            CheckNames(path, tag);

            CM.Interfaces.ISecurityHandler securityHandler =
                Common.CmConnection.Get().GetSecurityHandler(repInfo.Server);

            CM.Common.SecuredPathInfo securedPathInfo = securityHandler.CreateSecuredPath(
                repInfo.Id, path, tag, brIds);

            if (securedPathInfo == null)
                return null;

            if (aclParams == null)
                return securedPathInfo;

            try
            {
                SetSecuredPathPermissions(repInfo, securedPathInfo, aclParams);
            }
            catch
            {
                // If applying permissions throws, the secured path just created is deleted so it
                // does not remain without the requested permissions, and the original exception is
                // rethrown.
                DeleteSecuredPath(repInfo, securedPathInfo);
                throw;
            }

            return securedPathInfo;
        }

        /// <summary>
        /// Both checks run through ArgumentsCheck before any server call. The path is limited to
        /// the database path field size and must pass the secured-path name rules; the tag is
        /// limited to 1000 characters and must pass the object-name rules.
        /// </summary>
        void CheckNames(
            string path,
            string tag)
        {
            Common.ArgumentsCheck.CheckFieldSize(path,
                Common.LocalizedField.GetItemPathField(),
                Common.ArgumentsCheck.DB_SIZE_PATH_FIELD);
            Common.ArgumentsCheck.CheckSecuredPathName(path);

            Common.ArgumentsCheck.CheckFieldSize(tag,
                Common.LocalizedField.GetSecuredPathTagField(),
                1000);
            Common.ArgumentsCheck.CheckObjectName(tag,
                Common.LocalizedField.GetSecuredPathTagField());
        }

        /// <summary>
        /// aclParams must not be null, since it is dereferenced here. When it only edits the
        /// secured path object itself, no ACL change is sent.
        /// </summary>
        public void SetSecuredPathPermissions(
            Codice.CM.Common.RepositoryInfo repInfo,
            Codice.CM.Common.SecuredPathInfo securedPathInfo,
            AclParams aclParams)
        {
            if (aclParams.IsOnlyEditingSecuredPathObject())
                return;

            AclCmdImpl aclCmdImpl = new AclCmdImpl(mCmdNotifier);
            aclCmdImpl.SetPermissionsToObject(securedPathInfo, repInfo.Server, aclParams);
        }

        public void DeleteSecuredPath(
            Codice.CM.Common.RepositoryInfo repInfo,
            Codice.CM.Common.SecuredPathInfo securedPathInfo)
        {
            CM.Interfaces.ISecurityHandler securityHandler =
                Common.CmConnection.Get().GetSecurityHandler(repInfo.Server);

            // The repository id comes from the secured path info, while the server comes from
            // repInfo.
            securityHandler.DeleteSecuredPath(securedPathInfo.RepId, securedPathInfo.Id);
        }

        /// <summary>
        /// The branch id update and the permission step are separate. If the second throws, the
        /// branch change already made on the server stays.
        /// </summary>
        public CM.Common.SecuredPathInfo UpdateSecuredPath(
            Codice.CM.Common.RepositoryInfo repInfo,
            CM.Common.SecuredPathInfo securedPathInfo,
            long[] newBrIds,
            AclParams aclParams)
        {
            CM.Common.SecuredPathInfo securedPathInfoUpdated =
                UpdateSecuredPathObject(repInfo, securedPathInfo, newBrIds);

            if (aclParams == null)
                return securedPathInfoUpdated;

            SetSecuredPathPermissions(repInfo, securedPathInfo, aclParams);
            return securedPathInfoUpdated;
        }

        internal System.Collections.Generic.IList<CM.Common.SecuredPathInfo> GetAllSecuredPaths(
            CM.Common.RepositoryInfo repInfo)
        {
            return Common.CmConnection.Get().GetSecurityHandler(repInfo.Server).
                GetAllSecuredPaths(repInfo.Id);
        }

        internal System.Collections.Generic.IList<CM.Common.SecuredPathInfo> GetSecuredPaths(
            CM.Common.RepositoryInfo repInfo,
            string path)
        {
            try
            {
                return Common.CmConnection.Get().GetSecurityHandler(repInfo.Server).
                    GetSecuredPaths(repInfo.Id, path, string.Empty, null);
            }
            catch (System.Exception ex)
            {
                //assumes that the server doesn't have the GetSecuredPaths command
                if (Common.NotSupportedMethod.IsNotSupportedMethodError(ex))
                    return GetAllSecuredPathsFilteringPath(repInfo, path);

                // Any other failure propagates unchanged.
                throw;
            }
        }

        CM.Common.SecuredPathInfo UpdateSecuredPathObject(
            Codice.CM.Common.RepositoryInfo repInfo,
            CM.Common.SecuredPathInfo securedPathInfo,
            long[] newBrIds)
        {
            // Unchanged branch ids skip the server round trip and return the given object as is.
            if (AclSpecHelper.AreTheSameIds(securedPathInfo.BrIds, newBrIds))
                return securedPathInfo;

            CM.Interfaces.ISecurityHandler securityHandler =
                Common.CmConnection.Get().GetSecurityHandler(repInfo.Server);

            return securityHandler.UpdateSecuredPath(
                securedPathInfo.RepId, securedPathInfo.Id, newBrIds);
        }

        System.Collections.Generic.IList<CM.Common.SecuredPathInfo> GetAllSecuredPathsFilteringPath(
            CM.Common.RepositoryInfo repInfo, string path)
        {
            System.Collections.Generic.IList<CM.Common.SecuredPathInfo> securedPaths = 
                GetAllSecuredPaths(repInfo);

            // Walks backwards so RemoveAt does not shift entries not yet visited. Matching uses
            // exact string equality, so a path that differs in case is dropped. The list from
            // GetAllSecuredPaths is trimmed in place and returned.
            for (int i = securedPaths.Count - 1; i >= 0; i--)
            {
                if (securedPaths[i].Path == path)
                    continue;

                securedPaths.RemoveAt(i);
            }

            return securedPaths;
        }
    }
}
