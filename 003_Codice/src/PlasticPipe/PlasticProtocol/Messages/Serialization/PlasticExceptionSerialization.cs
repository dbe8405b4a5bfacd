/*
 * Turns CmException objects into a tagged binary form on a PlasticBinaryWriter and rebuilds them
 * from a PlasticBinaryReader. SerializeCmException picks the first type check that matches, writes
 * version 0 and a PlasticExceptionType tag, then passes the payload to a nested per-type
 * serializer or to BaseCmExceptionSerializer. On the read side, both deserialize entry points read
 * the tag and pass it to TryDeserializeCmExceptionFromType. That method sends it to the matching
 * nested Deserialize, or, for types that carry only the base payload, to
 * DeserializeBasicCmException and CreateException. Each Serialize/Deserialize pair must read
 * fields in exactly the order they were written, because nothing in these payloads marks where one
 * field ends and the next begins.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class PlasticExceptionSerialization
    {
        /// <summary>
        /// Checks run from top to bottom and the first match wins, so a type that is also an
        /// instance of a later-checked type must be tested before that type. For example,
        /// CmPathSecurityException is a CmSecurityAclException; if its check came later, it would
        /// be sent with the ACL tag and rebuilt as the wrong class. Every branch writes the same
        /// header, version 0 then the tag, because the reader decodes that header before it knows
        /// how to read the payload.
        /// </summary>
        internal static void SerializeCmException(
            CmException e, PlasticBinaryWriter writer)
        {
            if (e is CmPathSecurityException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmPathSecurityException,
                    writer);
                CmPathSecurityExceptionSerializer.Serialize(e as CmPathSecurityException, writer);
                return;
            }

            if (e is CmSecurityAclException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmSecurityAclException,
                    writer);
                CmSecurityAclExceptionSerializer.Serialize(e as CmSecurityAclException, writer);
                return;
            }

            // This type and the trigger, user, password, token, pending-login and authentication
            // types below carry nothing beyond the base CmException fields. They share
            // BaseCmExceptionSerializer and differ only in the tag, which
            // TryDeserializeCmExceptionFromType routes to DeserializeBasicCmException.
            if (e is CmSecurityException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmSecurityException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmBeforeTriggerException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmBeforeTriggerException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmAfterTriggerException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmAfterTriggerException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmItemLoadedTwiceOnTreeException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmItemLoadedTwiceOnTreeException,
                    writer);
                CmItemLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmItemLoadedTwiceOnTreeException, writer);
                return;
            }

            if (e is CmRevisionLoadedTwiceOnTreeException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException,
                    writer);
                CmRevisionLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmRevisionLoadedTwiceOnTreeException, writer);
                return;
            }

            if (e is CmAuthenticationMismatchException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmAuthenticationMismatchException,
                    writer);
                CmAuthenticationMismatchExceptionSerializer.Serialize(
                    e as CmAuthenticationMismatchException, writer);

                return;
            }

            // The user, password, token and pending-login checks come before the general
            // CmAuthenticationException check, so any of them that derive from it still get their
            // own tag.
            if (e is CmUserUnknownException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmUserUnknownException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmInvalidPasswordException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmInvalidPasswordException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmTokenExpiredException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmTokenExpiredException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmOidcStateAuthenticationPendingException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmOidcStateAuthenticationPendingException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmSamlStateAuthenticationPendingException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmSamlStateAuthenticationPendingException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmAuthenticationException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmAuthenticationException,
                    writer);
                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmMergeNeededException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmMergeNeededException,
                    writer);
                CmMergeNeededExceptionSerializer.Serialize(
                    e as CmMergeNeededException, writer);
                return;
            }

            if (e is CmConflictCannotBeResolvedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmConflictCannotBeResolvedException,
                    writer);
                CmConflictCannotBeResolvedExceptionSerializer.Serialize(
                    e as CmConflictCannotBeResolvedException, writer);
                return;
            }

            if (e is CmServerCertificateException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmServerCertificateException,
                    writer);
                CmServerCertificateExceptionSerializer.Serialize(
                    e as CmServerCertificateException, writer);

                return;
            }

            if (e is CmOrganizationMigratedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmOrganizationMigratedException,
                    writer);

                CmOrganizationMigratedExceptionSerializer.Serialize(
                    e as CmOrganizationMigratedException, writer);

                return;
            }

            // Any CmException not matched above, including subclasses without a branch of their
            // own, is sent as a plain CmException with only the base payload. The receiver
            // therefore rebuilds a plain CmException, and the subclass type is lost.
            ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
               0,
               PlasticExceptionType.CmException,
               writer);
            BaseCmExceptionSerializer.Serialize(e, writer);
        }

        /// <summary>
        /// Used where the payload may hold either a CmException or a protocol-level exception. The
        /// tag is read once, CmException tags are tried first, and any other tag goes with
        /// protocolVersion to PlasticProtocolExceptionSerialization, which returns null for tags it
        /// does not know. protocolVersion matters only on that second path.
        /// </summary>
        internal static Exception DeserializePlasticException(
            PlasticBinaryReader reader,
            byte protocolVersion)
        {
            PlasticExceptionType type = ExceptionTypeAndVersionSerialization
                .DeserializeType(reader);

            CmException cmException;
            if (TryDeserializeCmExceptionFromType(type, reader, out cmException))
                return cmException;

            return PlasticProtocolExceptionSerialization
                .Deserialize(type, protocolVersion, reader);
        }

        /// <summary>
        /// Handles only CmException kinds. For any other tag it returns null after the header has
        /// been consumed, which leaves the reader positioned at that other exception's unread
        /// payload.
        /// </summary>
        internal static CmException DeserializeCmException(
            PlasticBinaryReader reader)
        {
            PlasticExceptionType type = ExceptionTypeAndVersionSerialization
                .DeserializeType(reader);

            CmException cmException;
            return TryDeserializeCmExceptionFromType(type, reader, out cmException)
                ? cmException
                : null;
        }

        /// <summary>
        /// ItemId is written in its string form and read back as a string, and that string is what
        /// the constructor receives. The two conflicting paths follow in order.
        /// </summary>
        static class CmItemLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmItemLoadedTwiceOnTreeException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.ItemId.ToString());
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmItemLoadedTwiceOnTreeException Deserialize(PlasticBinaryReader reader)
            {
                string itemId = reader.ReadString();
                string path1 = reader.ReadString();
                string path2 = reader.ReadString();

                return new CmItemLoadedTwiceOnTreeException(itemId, path1, path2);
            }
        }

        static class CmRevisionLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmRevisionLoadedTwiceOnTreeException e, PlasticBinaryWriter writer)
            {
                // Layout: RevId and ChangesetId as Int64, then the two conflicting paths.
                // Deserialize reads the same four fields in the same order and passes them to the
                // constructor.
                writer.WriteInt64(e.RevId);

                writer.WriteInt64(e.ChangesetId);
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmRevisionLoadedTwiceOnTreeException Deserialize(PlasticBinaryReader reader)
            {
                long revId = reader.ReadInt64();
                long changeset = reader.ReadInt64();
                string path1 = reader.ReadString();
                string path2 = reader.ReadString();

                return new CmRevisionLoadedTwiceOnTreeException(
                    revId, changeset, path1, path2);
            }
        }

        static class CmSecurityAclExceptionSerializer
        {
            internal static void Serialize(
                CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                // Layout: key message, permissions and SOT description as strings, followed by the
                // two UInt32 parts of RepId, Id first and DeprecatedModuleId second. Deserialize
                // recombines those two parts into a new RepId.
                writer.WriteString(e.KeyMessage);
                writer.WriteString(e.Permissions);
                writer.WriteString(e.SOTDescription);

                writer.WriteUInt32(e.RepId.Id);
                writer.WriteUInt32(e.RepId.DeprecatedModuleId);
            }

            internal static CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                string keyMessage = reader.ReadString();
                string permissions = reader.ReadString();
                string sot = reader.ReadString();

                uint repId = reader.ReadUInt32();
                uint deprecatedModuleId = reader.ReadUInt32();

                return new CmSecurityAclException(
                    keyMessage, permissions, sot, new RepId(repId, deprecatedModuleId));
            }
        }

        /// <summary>
        /// Uses the same wire layout as CmSecurityAclException. Deserialize rebuilds a
        /// CmPathSecurityException, whose constructor sets the key message itself, so the one read
        /// from the wire is not used.
        /// </summary>
        static class CmPathSecurityExceptionSerializer
        {
            internal static void Serialize(
                CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                // Writing goes through the ACL serializer unchanged, so the two tags share one
                // byte layout and either Deserialize can read it.
                CmSecurityAclExceptionSerializer.Serialize(e, writer);
            }

            internal static CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                // The key message is read only to move the reader past it to the permissions
                // string. Without this read, every later field would be taken from the wrong
                // position.
                string keyMessage = reader.ReadString();
                string permissions = reader.ReadString();
                string sot = reader.ReadString();

                uint repId = reader.ReadUInt32();
                uint deprecatedModuleId = reader.ReadUInt32();

                return new CmPathSecurityException(
                    permissions, sot, new RepId(repId, deprecatedModuleId));
            }
        }

        static class CmAuthenticationMismatchExceptionSerializer
        {
            internal static void Serialize(
                CmAuthenticationMismatchException e, PlasticBinaryWriter writer)
            {
                // Each working mode travels as a single byte, client first and then server. The
                // enum is cast to byte here and cast back to SEIDWorkingMode on read.
                writer.WriteByte((byte)e.ClientWorkingMode);
                writer.WriteByte((byte)e.ServerWorkingMode);
            }

            internal static CmAuthenticationMismatchException Deserialize(
                PlasticBinaryReader reader)
            {
                SEIDWorkingMode clientWorkingMode = (SEIDWorkingMode)reader.ReadByte();
                SEIDWorkingMode serverWorkingMode = (SEIDWorkingMode)reader.ReadByte();

                return new CmAuthenticationMismatchException(
                    clientWorkingMode, serverWorkingMode);
            }
        }

        static class CmMergeNeededExceptionSerializer
        {
            internal static void Serialize(
                CmMergeNeededException e, PlasticBinaryWriter writer)
            {
                // Only the first two exception arguments are sent. The as cast yields null for an
                // argument that is not a string, and that null is what WriteString receives.
                // Deserialize treats the two values as source and destination specs and passes
                // them to the constructor in that order.
                object[] arguments = e.GetExceptionArguments();

                writer.WriteString(arguments[0] as string);
                writer.WriteString(arguments[1] as string);
            }

            internal static CmMergeNeededException Deserialize(PlasticBinaryReader reader)
            {
                string srcSpec = reader.ReadString();
                string dstSpec = reader.ReadString();
                return new CmMergeNeededException(srcSpec, dstSpec);
            }
        }

        internal static class CmConflictCannotBeResolvedExceptionSerializer
        {
            internal static void Serialize(
                CmConflictCannotBeResolvedException e, PlasticBinaryWriter writer)
            {
                // The inner exception goes first, through the general ExceptionSerialization, so
                // this payload contains a complete serialized exception of its own before the
                // conflict data.
                ExceptionSerialization.SerializeException(e.InnerException, writer);

                // The single conflict is wrapped in a one-element MergeConflictArray so the
                // existing array serializer can be reused. Deserialize passes the same false flag
                // and SerializeHashInfo.Options.None, so both sides describe the array the same
                // way.
                MergeConflictArray resultsList = new MergeConflictArray();
                resultsList.Add(e.Conflict);

                SerializeMergeResult.SerializeMergeConflictArray(
                    resultsList,
                    false,
                    SerializeHashInfo.Options.None,
                    writer);
            }

            internal static CmConflictCannotBeResolvedException Deserialize(
                PlasticBinaryReader reader)
            {
                Exception innerException = ExceptionSerialization.DeserializeException(
                    reader);

                MergeConflictArray conflict = SerializeMergeResult.DeserializeMergeConflictArray(
                    false,
                    SerializeHashInfo.Options.None,
                    reader);

                // Only the first array element is used, and the as cast gives null if that element
                // is not a DirectoryConflict.
                return new CmConflictCannotBeResolvedException(
                    innerException,
                    conflict.Data[0] as DirectoryConflict);
            }
        }

        /// <summary>
        /// The first ten cases are exactly the tags CreateException can build; each remaining case
        /// has its own nested serializer. A tag with no case returns false without reading past the
        /// header. This is what lets DeserializePlasticException fall through to the protocol
        /// exception types.
        /// </summary>
        static bool TryDeserializeCmExceptionFromType(
            PlasticExceptionType type,
            PlasticBinaryReader reader,
            out CmException ex)
        {
            switch (type)
            {
                case PlasticExceptionType.CmException:
                case PlasticExceptionType.CmSecurityException:
                case PlasticExceptionType.CmBeforeTriggerException:
                case PlasticExceptionType.CmAfterTriggerException:
                case PlasticExceptionType.CmAuthenticationException:
                case PlasticExceptionType.CmUserUnknownException:
                case PlasticExceptionType.CmInvalidPasswordException:
                case PlasticExceptionType.CmTokenExpiredException:
                case PlasticExceptionType.CmOidcStateAuthenticationPendingException:
                case PlasticExceptionType.CmSamlStateAuthenticationPendingException:
                    ex = DeserializeBasicCmException(type, reader);
                    return true;

                case PlasticExceptionType.CmItemLoadedTwiceOnTreeException:
                    ex = CmItemLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException:
                    ex = CmRevisionLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmSecurityAclException:
                    ex = CmSecurityAclExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmPathSecurityException:
                    ex = CmPathSecurityExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmAuthenticationMismatchException:
                    ex = CmAuthenticationMismatchExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmMergeNeededException:
                    ex = CmMergeNeededExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmConflictCannotBeResolvedException:
                    ex = CmConflictCannotBeResolvedExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmServerCertificateException:
                    ex = CmServerCertificateExceptionSerializer.Deserialize(reader);
                    return true;

                case PlasticExceptionType.CmOrganizationMigratedException:
                    ex = CmOrganizationMigratedExceptionSerializer.Deserialize(reader);
                    return true;
            }

            ex = null;
            return false;
        }

        /// <summary>
        /// Reads the base payload as a message id, a parameter list and a default message, builds
        /// the concrete type through CreateException, then restores the default message on the
        /// result. The null check covers tags that CreateException does not build. In practice,
        /// TryDeserializeCmExceptionFromType only calls this with the ten tags CreateException
        /// handles, so it returns a built exception.
        /// </summary>
        static CmException DeserializeBasicCmException(
            PlasticExceptionType type,
            PlasticBinaryReader reader)
        {
            string messageId;
            object[] paramList;
            string defaultMessage;
            BaseCmExceptionSerializer.Deserialize(
                reader, out messageId, out paramList, out defaultMessage);

            CmException result = CreateException(type, messageId, paramList);
            if (result != null)
                result.SetDefaultMessage(defaultMessage);

            return result;
        }

        /// <summary>
        /// The user-unknown, invalid-password, token-expired and two pending-authentication types
        /// are built from paramList alone, so the messageId read from the stream is discarded for
        /// them. The other five types take both messageId and paramList. Any other tag yields null.
        /// </summary>
        static CmException CreateException(
            PlasticExceptionType type,
            string messageId,
            object[] paramList)
        {
            switch (type)
            {
                case PlasticExceptionType.CmException:
                    return new CmException(messageId, paramList);

                case PlasticExceptionType.CmSecurityException:
                    return new CmSecurityException(messageId, paramList);

                case PlasticExceptionType.CmBeforeTriggerException:
                    return new CmBeforeTriggerException(messageId, paramList);

                case PlasticExceptionType.CmAfterTriggerException:
                    return new CmAfterTriggerException(messageId, paramList);

                case PlasticExceptionType.CmAuthenticationException:
                    return new CmAuthenticationException(messageId, paramList);

                case PlasticExceptionType.CmUserUnknownException:
                    return new CmUserUnknownException(paramList);

                case PlasticExceptionType.CmInvalidPasswordException:
                    return new CmInvalidPasswordException(paramList);

                case PlasticExceptionType.CmTokenExpiredException:
                    return new CmTokenExpiredException(paramList);

                case PlasticExceptionType.CmOidcStateAuthenticationPendingException:
                    return new CmOidcStateAuthenticationPendingException(paramList);

                case PlasticExceptionType.CmSamlStateAuthenticationPendingException:
                    return new CmSamlStateAuthenticationPendingException(paramList);
            }

            return null;
        }
    }
}
