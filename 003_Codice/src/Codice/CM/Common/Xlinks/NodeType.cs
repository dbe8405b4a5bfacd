namespace Codice.CM.Common.Xlinks
{
    /// <summary>
    /// How a workspace tree node is stored: a plain node, or a read-only or writable xlink, whose
    /// stored name carries the xlink prefix.
    /// </summary>
    public enum NodeType
    {
        Normal,
        ReadonlyXlink,
        WritableXlink
    }
}
