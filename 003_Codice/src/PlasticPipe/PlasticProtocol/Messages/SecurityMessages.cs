/*
 * Defines the wire messages for security operations: permissions and ACL inheritance on objects,
 * ownership, security member and SEID lookups, password change, and secured paths. Each class
 * keeps its payload in public fields. Serialize writes the version header and then the fields, and
 * Deserialize reads the header and then the same fields in the same order, so both methods must
 * stay in step. Object infos are encoded by SecurityHandlerMessagesSerialization, SEIDs by
 * SerializedSecurityObjectManager, repository ids by SerializedObjectManager and id arrays by
 * LongArray. Every reader except GetSEIDMessage calls the version-zero check; GetSEIDMessage calls
 * the zero-or-one check, and its body is the same either way.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Wire layout after the version header is the object info, then the target SEID, then four
    /// int32 permission fields in a fixed order: granted, denied, override granted and override
    /// denied.
    /// </summary>
    public class SetPermissionsMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;
        public SEID SEID;
        public Permissions PermissionsGranted;
        public Permissions PermissionsDenied;
        public Permissions PermissionsOverrideGranted;
        public Permissions PermissionsOverrideDenied;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
            // Each Permissions value is cast to int32, so the whole value travels unchanged. All
            // four fields share one type, so swapping any two of these lines on one side would
            // silently exchange those permissions on the other side instead of failing.
            writer.WriteInt32((int)PermissionsGranted);
            writer.WriteInt32((int)PermissionsDenied);
            writer.WriteInt32((int)PermissionsOverrideGranted);
            writer.WriteInt32((int)PermissionsOverrideDenied);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
            PermissionsGranted = (Permissions)reader.ReadInt32();
            PermissionsDenied = (Permissions)reader.ReadInt32();
            PermissionsOverrideGranted = (Permissions)reader.ReadInt32();
            PermissionsOverrideDenied = (Permissions)reader.ReadInt32();
        }
    }

    /// <summary>
    /// Identifies the entry to remove by object info and SEID only; no permission values are sent.
    /// </summary>
    public class RemovePermissionsMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;
        public SEID SEID;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Request body is just the object info, written after the version header.
    /// </summary>
    public class CalculateAclMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }

    /// <summary>
    /// Carries the ACL info, then the computed entries as an int32 count followed by that many
    /// entries, then the ownership flag.
    /// </summary>
    public class CalculateAclResponseMessage : INetworkMessage
    {
        public AclInfo AclInfo;

        public AclEntry[] CalculatedPermissions;

        public bool IsOwner;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeAclInfo(AclInfo, writer);

            // CalculatedPermissions must not be null here, because its Length is read without a
            // guard. An empty array writes a count of 0 and no entries.
            writer.WriteInt32(CalculatedPermissions.Length);
            for (int i = 0; i < CalculatedPermissions.Length; i++)
            {
                SecurityHandlerMessagesSerialization.SerializeAclEntry(
                    CalculatedPermissions[i], writer);
            }

            writer.WriteBool(IsOwner);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            AclInfo = SecurityHandlerMessagesSerialization.DeserializeAclInfo(reader);

            int count = reader.ReadInt32();
            // Negative counts are rejected with InvalidDataException. A count of 0 skips the loop
            // and produces an empty array, so CalculatedPermissions is never null after a
            // successful read.
            if (count < 0)
                throw new InvalidDataException(
                    "Invalid ACL entries count: " + count);

            List<AclEntry> entries = new List<AclEntry>();

            for (int i = 0; i < count; i++)
            {
                entries.Add(SecurityHandlerMessagesSerialization.DeserializeAclEntry(
                    reader));
            }

            CalculatedPermissions = entries.ToArray();

            // IsOwner is last on the wire, so it can only be read once every ACL entry has been
            // consumed.
            IsOwner = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Layout is the object info followed by the Copy flag.
    /// </summary>
    public class RemoveInheritanceMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;

        public bool Copy;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            writer.WriteBool(Copy);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            Copy = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Sends two object infos in a fixed order, the target first and the parent ACL owner second,
    /// then the ClearPermissions flag. Both infos use the same encoder, so only their order tells
    /// them apart when read.
    /// </summary>
    public class AddInheritanceMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;

        public ObjectInfo ParentAclOwnerObj;

        public bool ClearPermissions;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ParentAclOwnerObj, writer);

            writer.WriteBool(ClearPermissions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            ParentAclOwnerObj = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            ClearPermissions = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Sends three object infos with the same encoding, in the order target, source and
    /// destination. Only their position distinguishes them, so reordering them on one side would
    /// silently swap their roles.
    /// </summary>
    public class ReplaceInheritanceMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;

        public ObjectInfo SrcObjInfo;

        public ObjectInfo DstObjInfo;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(SrcObjInfo, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(DstObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            SrcObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            DstObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }

    /// <summary>
    /// Layout is the object info followed by the new owner's SEID.
    /// </summary>
    public class SetOwnerMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;

        public SEID Owner;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(Owner, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Request body is only the object info whose owner is asked for.
    /// </summary>
    public class GetOwnerMessage : INetworkMessage
    {
        public ObjectInfo ObjInfo;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }

    /// <summary>
    /// A null Pattern is encoded as a false presence flag with no string after it, so null survives
    /// the round trip. On read, a false flag leaves Pattern unassigned.
    /// </summary>
    public class GetSecurityMembersFromPattern : INetworkMessage
    {
        public string Pattern;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(Pattern != null);
            if (Pattern != null)
            {
                writer.WriteString(Pattern);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            if (reader.ReadBoolean())
            {
                Pattern = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Sends the group name and then the SolveGroupMembersRecursively flag. Unlike the pattern
    /// message, GroupName has no presence flag and is passed straight to WriteString.
    /// </summary>
    public class GetGroupSecurityMembers : INetworkMessage
    {
        public string GroupName;
        public bool SolveGroupMembersRecursively;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(GroupName);
            writer.WriteBool(SolveGroupMembersRecursively);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            GroupName = reader.ReadString();
            SolveGroupMembersRecursively = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Request body is only the member name, as one string.
    /// </summary>
    public class GetSecurityMemberFromNameMessage : INetworkMessage
    {
        public string Name;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Name);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Name = reader.ReadString();
        }
    }

    /// <summary>
    /// Sends the old password and then the new one as consecutive strings. Both are plain strings,
    /// so reversing the order on one side alone would swap them without any error.
    /// </summary>
    public class ChangeUserPasswordMessage : INetworkMessage
    {
        public string OldPassword;
        public string NewPassword;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(OldPassword);
            writer.WriteString(NewPassword);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            OldPassword = reader.ReadString();
            NewPassword = reader.ReadString();
        }
    }

    /// <summary>
    /// Serialize writes Version as set, 0 by default, while Deserialize accepts version 0 or 1. The
    /// body is the user and then the password in both cases, with nothing depending on the version.
    /// </summary>
    public class GetSEIDMessage : INetworkMessage
    {
        public string User;
        public string Password;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(User);
            writer.WriteString(Password);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            User = reader.ReadString();
            Password = reader.ReadString();
        }
    }

    /// <summary>
    /// Sends Name and then the IsGroup flag, in that order.
    /// </summary>
    public class GetSEIDFromNameMessage : INetworkMessage
    {
        public string Name;
        public bool IsGroup;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Name);
            writer.WriteBool(IsGroup);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Name = reader.ReadString();
            IsGroup = reader.ReadBoolean();
        }
    }
    /// <summary>
    /// The whole SEID array, including however its length is stored, is handled by
    /// SerializedSecurityObjectManager; this class adds only the version header.
    /// </summary>
    public class GetNamesFromSEIDsMessage : INetworkMessage
    {
        public SEID[] SEIDArray;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedSecurityObjectManager.SerializeSEIDArray(SEIDArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SEIDArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
        }
    }

    /// <summary>
    /// Layout is RepId, Path, Tag, then the branch ids written through LongArray. Path and Tag are
    /// both strings, so their order is the only thing that tells them apart.
    /// </summary>
    public class CreateSecuredPathMessage : INetworkMessage
    {
        public RepId RepId;
        public string Path;
        public string Tag;
        public long[] BrIds;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteString(Path);

            writer.WriteString(Tag);
            LongArray.Serialize(BrIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Path = reader.ReadString();

            Tag = reader.ReadString();
            BrIds = LongArray.Deserialize(reader);
        }
    }

    /// <summary>
    /// Identifies the secured path by SecuredPathId (int64) instead of a path and tag. It then
    /// sends the branch id array with the same LongArray encoding as the create message.
    /// </summary>
    public class UpdateSecuredPathMessage : INetworkMessage
    {
        public RepId RepId;
        public long SecuredPathId;
        public long[] BrIds;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(SecuredPathId);
            LongArray.Serialize(BrIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            SecuredPathId = reader.ReadInt64();
            BrIds = LongArray.Deserialize(reader);
        }
    }
}
