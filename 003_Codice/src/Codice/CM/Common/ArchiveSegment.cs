using System;

namespace Codice.CM.Common
{
    //
    // fields must remain exactly as they are because they're visible in C++
    //
    [Serializable]
    public struct ArchiveSegment
    {
        /// <summary>
        /// Structs use sequential layout by default, so field order and types define the layout.
        /// </summary>
        public long RevId;
        public ulong Segment;
        public bool bLast;
    }
}
