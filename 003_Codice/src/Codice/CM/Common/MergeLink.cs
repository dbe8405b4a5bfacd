using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for MergeLink.
    /// </summary>
    [Serializable]
    public class MergeLink
    {
        public long SrcCsetId;
        public long DstCsetId;
    }
}
