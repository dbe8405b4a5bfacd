// Stand-in for Fsp.Interop.Api of the WinFsp .NET layer (a Windows file-system driver that no
// registry serves): the directory-listing buffer helpers, done here in managed code. Entries are
// copied in one after another, each 8-byte aligned, and an entry of size 0 ends the listing.
using System;
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    public static class Api
    {
        /// <summary>
        /// dirInfo starts with its UInt16 size. Returns false, copying nothing, when the entry
        /// does not fit in what is left of the buffer.
        /// </summary>
        public static unsafe Boolean FspFileSystemAddDirInfo<T>(
            ref T dirInfo, IntPtr buffer, UInt32 length, out UInt32 bytesTransferred)
            where T : unmanaged
        {
            bytesTransferred = GetUsedLength(buffer, length);

            fixed (T* entry = &dirInfo)
            {
                UInt16 size = *(UInt16*)entry;
                UInt32 offset = Align(bytesTransferred);

                if (offset + size > length)
                    return false;

                Buffer.MemoryCopy(entry, (byte*)buffer + offset, length - offset, size);
                bytesTransferred = offset + size;
                return true;
            }
        }

        public static void FspFileSystemEndDirInfo(
            IntPtr buffer, UInt32 length, out UInt32 bytesTransferred)
        {
            bytesTransferred = GetUsedLength(buffer, length);
            UInt32 offset = Align(bytesTransferred);

            if (offset + sizeof(UInt16) > length)
                return;

            Marshal.WriteInt16(buffer, (int)offset, 0);
            bytesTransferred = offset + sizeof(UInt16);
        }

        static unsafe UInt32 GetUsedLength(IntPtr buffer, UInt32 length)
        {
            UInt32 offset = 0;
            while (offset + sizeof(UInt16) <= length)
            {
                UInt16 size = *(UInt16*)((byte*)buffer + offset);
                if (size == 0)
                    break;

                offset = Align(offset + size);
            }

            return Math.Min(offset, length);
        }

        static UInt32 Align(UInt32 offset)
        {
            return (offset + 7) & ~7u;
        }
    }
}
