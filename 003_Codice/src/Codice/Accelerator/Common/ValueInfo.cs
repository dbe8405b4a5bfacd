namespace Codice.Accelerator.Common
{
    /// <summary>
    /// A value stored under a key of the key-value store: its id (0 means none), size and hash.
    /// </summary>
    public class ValueInfo
    {
        public readonly uint Id;
        public readonly long Size;
        public readonly ulong Hash;

        public ValueInfo(uint id, long size, ulong hash)
        {
            Id = id;
            Size = size;
            Hash = hash;
        }
    }
}
