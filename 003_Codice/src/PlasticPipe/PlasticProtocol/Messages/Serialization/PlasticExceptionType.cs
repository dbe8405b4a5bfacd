/*
 * Lists the exception kinds that a serialized exception can name by a one-byte tag.
 */
namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Tag of a serialized exception; it goes in the low 5 bits of one byte, so it stays below 32.
    /// </summary>
    public enum PlasticExceptionType : byte
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order. Inserting or reordering one
        /// changes the tag of every member after it.
        /// </summary>
        CmException,
        CmSecurityException,
        CmPathSecurityException,
        CmSecurityAclException,
        CmBeforeTriggerException,
        CmAfterTriggerException,
        CmItemLoadedTwiceOnTreeException,
        CmRevisionLoadedTwiceOnTreeException,
        CmAuthenticationException,
        CmAuthenticationMismatchException,
        CmUserUnknownException,
        CmInvalidPasswordException,
        CmTokenExpiredException,
        CmOidcStateAuthenticationPendingException,
        CmSamlStateAuthenticationPendingException,
        CmMergeNeededException,
        CmConflictCannotBeResolvedException,
        CmServerCertificateException,
        CmOrganizationMigratedException,
        MethodVersionNotSupportedException,
        MethodNotFoundException,
        CallContextChangeVersionNotSupportedException,
        /// <summary>
        /// Implicit value 22, the highest here, which leaves tags 23 to 31 free below the 32 limit.
        /// </summary>
        CmCallContextMessageVersionNotSupportedException
    }
}
