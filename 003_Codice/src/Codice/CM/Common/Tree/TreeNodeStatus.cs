namespace Codice.CM.Common.Tree
{
    /// <summary>
    /// Describes the workspace status into the changed tree
    /// </summary>
    public enum TreeNodeStatus : byte
    {
        /// <summary>
        /// Byte-sized; Normal is zero and is the default.
        /// </summary>
        Normal,
        None = Normal,
        Added,
        Deleted,
        MovedSrc,
        MovedDst,
        Copied
    }
}
