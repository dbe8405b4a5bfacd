/*
 * Builds and decodes dynamic node ids. The top bit marks an id as dynamic, bits 52 to 62 hold the
 * DynamicFileType, and the low 52 bits hold a counter shared by all types and raised atomically.
 */
using System.Threading;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal static class DynamicNodeId
    {
        internal static bool IsDynamicNodeId(ulong nodeId)
        {
            return (nodeId & DYNAMIC_FLAG) == DYNAMIC_FLAG;
        }

        internal static DynamicFileType GetDynamicFileTypeFromId(ulong nodeId)
        {
            if (!IsDynamicNodeId(nodeId))
                return DynamicFileType.None;

            // remove DYNAMIC_FLAG and right shift the type down to the 0 bit
            ulong tmpValue = (nodeId & ~DYNAMIC_FLAG) >> UNIQUE_ID_BITS;
            return (DynamicFileType)(ushort)tmpValue;
        }

        internal static ulong GetNextDynamicNodeId(DynamicFileType type)
        {
            // Example: with the counter at 4 and a type whose value is 3, the id is
            // 0x8000000000000000 | (3 << 52) | 5 = 0x8030000000000005.
            return DYNAMIC_FLAG |
                 ((ulong)(ushort)type << UNIQUE_ID_BITS) |
                 Interlocked.Increment(ref mId);
        }

        internal static void ReturnDynamicNodeId(ulong nodeId)
        {
            if (!IsDynamicNodeId(nodeId))
                return;

            ulong uniqueId = nodeId & UNIQUE_ID_MASK;
            if (uniqueId == 0)
                return;

            // The counter is rewound only if it still equals the returned id. Older ids, and ids
            // returned out of order, leave it unchanged.
            Interlocked.CompareExchange(ref mId, uniqueId - 1, uniqueId);
        }

        internal static void ResetForTesting()
        {
            Interlocked.Exchange(ref mId, 0);
        }

        static ulong mId;

        const ulong DYNAMIC_FLAG = 0x8000000000000000;
        const ulong UNIQUE_ID_MASK = 0xFFFFFFFFFFFFF;
        const int UNIQUE_ID_BITS = 52;
    }
}
