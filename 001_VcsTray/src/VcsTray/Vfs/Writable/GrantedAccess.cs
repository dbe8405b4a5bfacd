/*
 * Tests and adjusts FileSystemRights masks for file opens. Predicates check for read-only access,
 * for any data access, for delete-only access, and for content read or write permission, and one
 * helper strips the write-content rights. GetFileSystemRights turns a raw granted-access value
 * into FileSystemRights, expanding generic-access bits into the specific rights the code maps them
 * to.
 */
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace VcsTray.Vfs.Writable
{
    internal static class GrantedAccess
    {
        /// <summary>
        /// True when every set bit lies within ReadAndExecute or Synchronize; zero rights also
        /// count as read access.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsReadAccess(FileSystemRights rights)
        {
            return (rights & ~(FileSystemRights.ReadAndExecute
                | FileSystemRights.Synchronize)) == 0;
        }

        /// <summary>
        /// True when any right that touches file data is present; an open for attributes only or
        /// for delete only returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsFileContentNeeded(FileSystemRights rights)
        {
            return (rights & (FileSystemRights.ReadData
                | FileSystemRights.WriteData
                | FileSystemRights.AppendData
                | FileSystemRights.ExecuteFile)) != 0;
        }

        /// <summary>
        /// An exact comparison, so Delete combined with anything, even Synchronize, returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsOnlyDeleteAccess(FileSystemRights rights)
        {
            return rights == FileSystemRights.Delete;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsReadContentAllowed(FileSystemRights rights)
        {
            return (rights & (FileSystemRights.ReadData
                | FileSystemRights.ExecuteFile)) != 0;
        }

        /// <summary>
        /// Clears WriteData and AppendData and keeps every other bit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static FileSystemRights RemoveWriteContentRights(FileSystemRights rights)
        {
            return rights & ~(FileSystemRights.WriteData
                | FileSystemRights.AppendData);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsWriteContentAllowed(FileSystemRights rights)
        {
            return (rights & (FileSystemRights.WriteData
                | FileSystemRights.AppendData)) != 0;
        }

        /// <summary>
        /// Example: ReadData plus the bit the code calls generic read becomes ReadData | Read |
        /// Synchronize, since only the generic-read branch below applies.
        /// </summary>
        internal static FileSystemRights GetFileSystemRights(uint grantedAccess)
        {
            // Keeps only the bits in this fixed mask; any bit outside it is handled by the generic
            // checks below.
            uint fileContentAccessRights = grantedAccess
                & 0x1F01FFu;

            // TakeOwnership is dropped from the result on every path, even when granted.
            FileSystemRights ret = (FileSystemRights)(fileContentAccessRights
                & ~(uint)FileSystemRights.TakeOwnership);

            // If masking removed nothing, the raw value had no other bits and the masked rights
            // are final.
            bool noAdditionalFlagsWereAdded = fileContentAccessRights == grantedAccess;

            // windows can add generic read/write flag,
            // depending of the AccessMode
            if (noAdditionalFlagsWereAdded)
                return ret;

            bool isGenericAllFlagAdded =
                (grantedAccess & 0x10000000u)
                == 0x10000000u;

            // The generic-all case returns at once with a fixed set of rights added, and the other
            // generic bits are not examined.
            if (isGenericAllFlagAdded)
            {
                return ret
                    | FileSystemRights.Synchronize
                    | FileSystemRights.ChangePermissions
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.AppendData
                    | FileSystemRights.WriteData
                    | FileSystemRights.ReadData;
            }

            // The execute, write and read bits are not exclusive: each one present adds its own
            // rights on top of the result.
            bool isGenericExecuteFlagAdded =
                (grantedAccess & 0x20000000u)
                == 0x20000000u;

            if (isGenericExecuteFlagAdded)
            {
                ret |= FileSystemRights.Synchronize
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadData;
            }

            bool isGenericWriteFlagAdded =
                (grantedAccess & 0x40000000u)
                == 0x40000000u;

            if (isGenericWriteFlagAdded)
            {
                ret |= FileSystemRights.Synchronize
                    | FileSystemRights.ChangePermissions
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.AppendData
                    | FileSystemRights.WriteData;
            }

            bool isGenericReadFlagAdded =
                (grantedAccess & 0x80000000u)
                == 0x80000000u;

            if (isGenericReadFlagAdded)
            {
                ret |= FileSystemRights.Read
                    | FileSystemRights.Synchronize;
            }

            return ret;
        }
    }
}
