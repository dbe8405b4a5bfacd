/*
 * Converts a byte count to binary megabytes as a float, so 1572864 bytes gives 1.5.
 */
namespace Codice.Client.BaseCommands.Download
{
    public class GetMegaBytes
    {
        public static float FromBytes(long bytes)
        {
            if (bytes == 0)
                return 0;

            return bytes/1024f/1024f;
        }
    }
}
