namespace Codice.Utils
{
    /// <summary>
    /// Serialized as one byte; newer algorithms get higher values (callers compare them by order).
    /// </summary>
    public enum HashAlgorithmType : byte
    {
        None = 0,
        Md5 = 1,
        Sha1 = 2,
        Xxhash128 = 3,
        Sha256 = 4,
        GitSha1Oid = 5,
        Unassigned = 255,

        XxHash128 = Xxhash128,
        XXH128_BITS = Xxhash128,
        ChunkSha1Sha256 = Xxhash128,
        FastHash = Xxhash128,
        CryptoHashMd5 = Md5,
        CryptoHashSha1 = Sha1,
        CryptoHashSha256 = Sha256
    }
}
