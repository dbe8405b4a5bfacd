/*
 * Rewrites a file in place from one text encoding to another by reading its whole content and
 * writing it back. The ASCII-to-UTF-16 direction also reports the file's resulting size.
 */
using System.IO;
using System.Text;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class SymlinkConverter
    {
        internal static void ConvertEncodingFromAsciiToUnicode(string path, out long newSize)
        {
            ConvertEncoding(path, Encoding.ASCII, UnicodeEncoding, out newSize);
        }

        internal static void ConvertEncodingFromUnicodeToAscii(string path)
        {
            long newSize;
            ConvertEncoding(path, Encoding.Unicode, Encoding.ASCII, out newSize);
        }

        private static void ConvertEncoding(
            string path, Encoding srcEncoding, Encoding dstEncoding, out long newSize)
        {
            File.WriteAllText(path,
                File.ReadAllText(path, srcEncoding),
                dstEncoding);

            FileInfo targetInfo = new FileInfo(path);
            newSize = targetInfo.Length;
        }

        /// <summary>
        /// Little-endian UTF-16 with no byte order mark, so the file holds only the converted
        /// characters. For example, 5 ASCII bytes become 10 bytes.
        /// </summary>
        static UnicodeEncoding UnicodeEncoding = new UnicodeEncoding(false, false);
    }
}
