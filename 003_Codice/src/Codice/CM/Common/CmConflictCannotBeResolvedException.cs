/*
 * Exception for a directory conflict that cannot be applied, carrying the conflict and the
 * underlying failure under the CONFLICT_CANNOT_BE_APPLIED message key.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
	[Serializable]
	public class CmConflictCannotBeResolvedException : CmException
	{
		public CmConflictCannotBeResolvedException(
			Exception innerException, DirectoryConflict conflict)
			: base(innerException, "CONFLICT_CANNOT_BE_APPLIED", conflict)
        {
        }

		public CmConflictCannotBeResolvedException(
			SerializationInfo info, StreamingContext context)
			: base(info, context)
        {
        }

        /// <summary>
        /// The conflict is the only argument handed to the base constructor, so it sits at index 0.
        /// </summary>
        public DirectoryConflict Conflict
        {
            get { return (DirectoryConflict)mExceptionArgs[0]; }
        }

        /// <summary>
        /// Message arguments are the inner exception's message, or an empty string when there is
        /// none, rather than the stored conflict; CmException also writes these when serializing.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            object[] args = new object[] { InnerException == null ? string.Empty : InnerException.Message };
            return args;
        }
	}
}
