namespace VcsTray.Vfs.Writable.Dynamic
{
    /// <summary>
    /// Where a file's content is, as its state file tells (one byte after a zero byte).
    /// </summary>
    internal enum VfsFileState : byte
    {
        OnDemand = 0,
        Cached = 1,
        LocalPrivate = 2
    }
}
