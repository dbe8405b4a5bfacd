/*
 * ACL security exception for a repository. It fixes the id SECURITY_NO_PERM_FOR_REPO_OPERATION and
 * hands the permission, repository name and RepId to CmSecurityAclException, where the name
 * becomes SOTDescription.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmRepoSecurityException.
    /// </summary>
    [Serializable]
    public class CmRepoSecurityException : CmSecurityAclException
    {
        public CmRepoSecurityException(string perms, string repositoryName, RepId repId) :
            base("SECURITY_NO_PERM_FOR_REPO_OPERATION", perms,
            repositoryName, repId)
        {
        }

        public CmRepoSecurityException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
