// BuildPlasticFsDrive sizes the shared file cache with CachedFileDataInfo.ONE_GIBIBYTE.
namespace VcsTray.Vfs.Writable.SharedCache
{
    internal static class CachedFileDataInfo
    {
        internal const ulong ONE_KIBIBYTE = 1024;
        internal const ulong ONE_MEBIBYTE = 1024 * ONE_KIBIBYTE;
        internal const ulong ONE_GIBIBYTE = 1024 * ONE_MEBIBYTE;
    }
}
