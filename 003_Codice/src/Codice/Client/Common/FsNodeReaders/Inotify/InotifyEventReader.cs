/*
 * Decodes one inotify event record from a raw read buffer: a 16-byte header of four 4-byte fields
 * (descriptor, mask, cookie, name length) followed by a NUL-padded name.
 */
using System;
using System.Text;

namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    internal static class InotifyEventReader
    {
        /// <summary>
        /// Returns the bytes consumed, so callers advance off by it, or -1 when the record is
        /// incomplete. Example: off 0, size 40 and name length 16 read the name from bytes 16-31
        /// and return 32.
        /// </summary>
        internal static unsafe int ReadEvent(byte[] source, int off, int size, out InotifyEvent evt)
        {
            evt = new InotifyEvent();
            if (size <= 0 || off > size - INOTIFY_EVENT_STATIC_SIZE)
                return -1;
            uint nameSize = 0;
            fixed (byte* srcPtr = source)
            {
                int segmentOffset = off;
                evt.WatchDescriptor = *(int*)(srcPtr + segmentOffset);
                segmentOffset += sizeof(int);
                evt.Mask = (InotifyMask)(*(uint*)(srcPtr + segmentOffset));
                segmentOffset += sizeof(uint);
                evt.Cookie = *(uint*)(srcPtr + segmentOffset);
                segmentOffset += sizeof(uint);
                nameSize = *(uint*)(srcPtr + segmentOffset);
            }
            if (nameSize == 0)
            {
                evt.Name = null;
                return INOTIFY_EVENT_STATIC_SIZE;
            }
            // The long cast keeps size minus a large uint name length from overflowing int.
            if (off > size - INOTIFY_EVENT_STATIC_SIZE - (long)nameSize)
                return -1;
            int nameSizeInt = (int)nameSize;
            string name = Encoding.UTF8.GetString(source, off + INOTIFY_EVENT_STATIC_SIZE, nameSizeInt);
            evt.Name = name.Trim('\0');
            return INOTIFY_EVENT_STATIC_SIZE + nameSizeInt;
        }

        private const int INOTIFY_EVENT_STATIC_SIZE = 16;
    }
}
