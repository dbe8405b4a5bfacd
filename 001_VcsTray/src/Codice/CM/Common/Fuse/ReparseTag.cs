namespace Codice.CM.Common.Fuse
{
    /// <summary>
    /// The Windows reparse tags of the links a virtual drive shows.
    /// </summary>
    public enum ReparseTag : uint
    {
        Junction = 0xA0000003,
        Symlink = 0xA000000C
    }
}
