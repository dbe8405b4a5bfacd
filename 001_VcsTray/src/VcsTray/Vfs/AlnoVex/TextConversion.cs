/*
 * Formats a byte count as a short size string with up to two decimals and a unit from B to TB.
 */
namespace VcsTray.Vfs.AlnoVex
{
    public static class TextConversion
    {
        public static string GetFriendlySize(ulong byteSize)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };

            int index = 0;
            ulong remainder = 0;
            for (; byteSize >= 1024 && index < sizes.Length - 1; index++)
            {
                remainder = byteSize % 1024;
                byteSize /= 1024;
            }

            // Only the last division's remainder adds a fraction: 1536 leaves 1 and 512, giving
            // 1.5KB (separator per current culture).
            double doubleSizeKbs = byteSize + (remainder / 1024.0);

            string friendlyKbs = string.Format("{0:0.##}{1}", doubleSizeKbs, sizes[index]);

            return friendlyKbs;
        }
    }
}
