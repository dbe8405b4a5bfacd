namespace VcsTray.Vfs.Writable.Dynamic
{
    /// <summary>
    /// The kind of a dynamic file, kept in the type bits of its node id (DynamicNodeId).
    /// </summary>
    internal enum DynamicFileType : ushort
    {
        None = 0,
        DotVirtual = 1,
        FsNodeTree = 2,
        Hash = 3,
        Info = 4,
        State = 5
    }
}
