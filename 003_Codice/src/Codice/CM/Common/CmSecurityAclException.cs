/*
 * Security exception holding a permission string, a description string and a RepId, with
 * subclasses choosing the message id. The three values live in protected fields, and
 * GetExceptionArguments returns them as {permission, description, repId}. The deserializing
 * constructor restores them from mExceptionArgs in that order and assigns only the slots the array
 * actually has.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmSecurityAclException.
    /// </summary>
    [Serializable]
    public class CmSecurityAclException : CmSecurityException
    {

        protected string mSotDescription;
        protected string mPermission;
        protected RepId mRepId;

        /// <summary>
        /// Only messageId reaches the base; the permission, description and RepId are not forwarded
        /// as format arguments but kept solely in the fields.
        /// </summary>
        public CmSecurityAclException(string messageId, string permission, string sotDescription, RepId repId)
            : base(messageId)
        {
            this.mPermission = permission;
            this.mSotDescription = sotDescription;
            this.mRepId = repId;
        }

        public CmSecurityAclException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            if (mExceptionArgs.Length >= 1)
                mPermission = (string)mExceptionArgs[0];

            if (mExceptionArgs.Length >= 2)
                mSotDescription = (string)mExceptionArgs[1];

            if (mExceptionArgs.Length >= 3)
                mRepId = (RepId)mExceptionArgs[2];
        }

        public string SOTDescription
        {
            get { return mSotDescription; }
        }

        public string Permissions
        {
            get { return mPermission; }
        }

        public RepId RepId
        {
            get { return mRepId; }
        }

        public override object[] GetExceptionArguments()
        {
            return new object[] { mPermission, mSotDescription, mRepId };
        }
    }
}
