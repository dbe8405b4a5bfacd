/*
 * Exception with the fixed id ORGANIZATION_MIGRATED_ERROR whose only argument is the organization
 * name. The constructor passes the name as the single format parameter, and Organization reads it
 * back from position 0 of the argument array.
 */
using System;
using System.Runtime.Serialization;


namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmOrganizationMigratedException.
    /// </summary>
    [Serializable]
    public class CmOrganizationMigratedException : CmException
    {
        public string Organization
        {
            get { return (string)mExceptionArgs[0]; }
        }

        public CmOrganizationMigratedException(string organization)
            : base("ORGANIZATION_MIGRATED_ERROR", organization)
        {
        }

        public CmOrganizationMigratedException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
