namespace Codice.Client.Common
{
    /// <summary>
    /// The state byte that the virtual file system writes beside a file ("@0@state").
    /// </summary>
    public enum VfsFileState : byte
    {
        Unknown = 0,
        OnDemand = 1,
        Cached = 2,
        LocalPrivate = 3
    }
}
