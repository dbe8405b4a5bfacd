/*
 * ACL security exception for a path. It fixes the id SECURITY_NO_PERM_FOR_PATH_OPERATION and hands
 * the permission, path and repository id to CmSecurityAclException, where the path becomes
 * SOTDescription.
 */
using System;
using System.Runtime.Serialization;


namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmPathSecurityException.
    /// </summary>
    [Serializable]
    public class CmPathSecurityException : CmSecurityAclException
    {

        public CmPathSecurityException(string perms, string path, RepId repId)
            : base("SECURITY_NO_PERM_FOR_PATH_OPERATION", perms, path, repId)
        {
        }

        public CmPathSecurityException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }

}
