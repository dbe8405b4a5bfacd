/*
 * Defines the client exception base and several subclasses that each fix or pass along a message
 * key. Message first converts the legacy resource key to a ClientCommonLocalization name and
 * formats it with GetExceptionArguments. If that fails it falls back to mDefaultMessage, and then
 * to a fixed text, so a failed translation is logged instead of escaping from Message.
 * CmClientMergeNeededException overrides GetExceptionArguments to feed six values into its
 * localized text.
 */
using System;
using System.Runtime.Serialization;

using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CmClientException : CmException
    {
        public CmClientException(string messageId)
            : base(messageId)
        {
        }

        public CmClientException(
            string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmClientException(
            Exception innerException, string messageId)
            : base(innerException, messageId)
        {
        }

        public CmClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public CmClientException(Exception innerException, string messageId, params object[] param)
            : base(innerException, messageId, param)
        {
        }

        public override string Message
        {
            get {
                string result;
                // Any failure in key conversion or formatting is caught in TryGetLocalizedMessage,
                // logged, and leads to the fallbacks below.
                if (TryGetLocalizedMessage(KeyMessage, out result)) return result;

                // mDefaultMessage is inherited from CmException; when it is empty, the generic
                // text is returned.
                if (!string.IsNullOrEmpty(mDefaultMessage))
                    return mDefaultMessage;

                return
                    "An error occurred processing the request. No more information is available. Please check the logs to get more information.";
            }
        }

        private bool TryGetLocalizedMessage(string keyMessage, out string message)
        {
            try
            {
                message = GetMessageForLegacyResxKey(keyMessage, this.GetExceptionArguments());
                return true;
            }
            catch { 
                mLog.ErrorFormat("Failed to translate key {0} from exception", keyMessage);
                message = null;
                return false;
            }
        }

        private static string GetMessageForLegacyResxKey(string keyMessage, object[] arguments)
        {
            ClientCommonLocalization.Name name = ClientCommonLocalization.ConvertLegacyResxKeyToName(keyMessage);
            // Null arguments use the GetString overload without arguments rather than passing null
            // as the params array.
            if (arguments == null)
                return ClientCommonLocalization.GetString(name);

            return ClientCommonLocalization.GetString(name, arguments);
        }

        static ILog mLog = LogManager.GetLogger("CmClientException");
    }

    /// <summary>
    /// The subclasses below only bind a fixed message key, or pass the caller's key through, to the
    /// base constructors.
    /// </summary>
    public class CannotUpdateWithPendingChangesException : CmClientException
    {
        public CannotUpdateWithPendingChangesException()
            : base("CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES")
        {
        }
    }

    public class CmClientMergeNeededException : CmClientException
    {
        public CmClientMergeNeededException(
            System.Exception innerException, long srcCsetId, long dstCsetId,
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.WorkspaceInfo wkInfo)
            : base(innerException, "MERGE_NEEDED")
        {
            mSrcCsetId = srcCsetId;
            mDstCsetId = dstCsetId;
            mMount = mount;
            mWkInfo = wkInfo;
        }

        public Codice.CM.Common.WorkspaceInfo WorkpaceInfo { get { return mWkInfo; } }
        public Codice.CM.Common.Mount.MountPointWithPath Mount { get { return mMount; } }
        public long SrcCset { get { return mSrcCsetId; } }
        public long DstCset { get { return mDstCsetId; } }

        /// <summary>
        /// The order is fixed: source changeset, destination changeset, repository name, display
        /// server, mount path, workspace client path. A null mount or workspace info throws here;
        /// when called from Message, that is caught and Message falls back.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            return new object[] {
                mSrcCsetId, mDstCsetId,
                mMount.RepSpec.Name,
                ResolveServer.ToDisplayString(mMount.RepSpec.Server),
                mMount.MountPath, mWkInfo.ClientPath };
        }

        readonly long mSrcCsetId;
        readonly long mDstCsetId;
        readonly Codice.CM.Common.Mount.MountPointWithPath mMount;
        readonly Codice.CM.Common.WorkspaceInfo mWkInfo;
    }

    public class CmNoContentToCompareException : CmClientException
    {
        public CmNoContentToCompareException()
            : base("NO_CONTENT_TO_COMPARE")
        {
        }
    }

    public class PendingChangesException : CmClientException
    {
        public PendingChangesException(string messageId)
            : base(messageId)
        {
        }
    }

    public class IncorrectSelectorException : CmClientException
    {
        public IncorrectSelectorException(
            string messageId,
            params object[] args)
            : base(messageId, args)
        {
        }
    }
}
