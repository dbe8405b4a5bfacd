using System;
using System.IO;
using System.Text;

namespace Codice.CM.Common.Fuse
{
    /// <summary>
    /// Reads and writes the Windows REPARSE_DATA_BUFFER of symbolic links and junctions: the
    /// tag, the data length, then the offsets and lengths of the substitute and print names (and,
    /// for symbolic links, their flags) before the UTF-16 names themselves. Rooted targets are
    /// stored with the "\??\" prefix of NT paths, and read back without it.
    /// </summary>
    public static class ReparseDataBuffer
    {
        public static byte[] BuildForSymlink(string targetPath)
        {
            bool isRelative = !Path.IsPathRooted(targetPath);
            return Build(ReparseTag.Symlink, targetPath, isRelative ? SYMLINK_FLAG_RELATIVE : 0);
        }

        public static byte[] BuildForJunction(string targetPath)
        {
            return Build(ReparseTag.Junction, targetPath, 0);
        }

        /// <summary>
        /// What the file system answers when it resolves a path to resolvedName: a symbolic link
        /// to it.
        /// </summary>
        public static byte[] BuildAsWinFspSolverResult(string resolvedName)
        {
            return BuildForSymlink(resolvedName);
        }

        public static bool HasHeader(byte[] reparseData, uint reparseTag)
        {
            return reparseData != null &&
                reparseData.Length >= HEADER_SIZE &&
                BitConverter.ToUInt32(reparseData, 0) == reparseTag;
        }

        /// <summary>
        /// isJunction (the out flag) tells a junction from a symbolic link. False for data that is
        /// neither or is cut short.
        /// </summary>
        public static bool TryGetSubstituteNameFromReparseData(
            byte[] reparseData, out string substituteName, out bool isJunction)
        {
            substituteName = null;
            isJunction = false;

            if (reparseData == null || reparseData.Length < HEADER_SIZE + NAMES_INFO_SIZE)
                return false;

            uint tag = BitConverter.ToUInt32(reparseData, 0);
            if (tag != (uint)ReparseTag.Symlink && tag != (uint)ReparseTag.Junction)
                return false;

            isJunction = tag == (uint)ReparseTag.Junction;

            int pathBufferStart = HEADER_SIZE + NAMES_INFO_SIZE + (isJunction ? 0 : FLAGS_SIZE);
            int nameOffset = BitConverter.ToUInt16(reparseData, HEADER_SIZE);
            int nameLength = BitConverter.ToUInt16(reparseData, HEADER_SIZE + 2);

            if (pathBufferStart + nameOffset + nameLength > reparseData.Length)
                return false;

            substituteName = RemoveNtPrefix(Encoding.Unicode.GetString(
                reparseData, pathBufferStart + nameOffset, nameLength));
            return true;
        }

        static byte[] Build(ReparseTag tag, string targetPath, uint flags)
        {
            string substituteName = Path.IsPathRooted(targetPath) ?
                NT_PATH_PREFIX + targetPath : targetPath;

            byte[] substitute = Encoding.Unicode.GetBytes(substituteName);
            byte[] print = Encoding.Unicode.GetBytes(targetPath);

            bool isSymlink = tag == ReparseTag.Symlink;
            int pathBufferSize = substitute.Length + UNICODE_NULL + print.Length + UNICODE_NULL;
            int dataLength = NAMES_INFO_SIZE + (isSymlink ? FLAGS_SIZE : 0) + pathBufferSize;

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((uint)tag);
                writer.Write((ushort)dataLength);
                writer.Write((ushort)0);

                writer.Write((ushort)0);
                writer.Write((ushort)substitute.Length);
                writer.Write((ushort)(substitute.Length + UNICODE_NULL));
                writer.Write((ushort)print.Length);

                if (isSymlink)
                    writer.Write(flags);

                writer.Write(substitute);
                writer.Write((ushort)0);
                writer.Write(print);
                writer.Write((ushort)0);

                return stream.ToArray();
            }
        }

        static string RemoveNtPrefix(string path)
        {
            return path.StartsWith(NT_PATH_PREFIX, StringComparison.Ordinal) ?
                path.Substring(NT_PATH_PREFIX.Length) : path;
        }

        const string NT_PATH_PREFIX = @"\??\";
        const uint SYMLINK_FLAG_RELATIVE = 1;
        const int HEADER_SIZE = 8;
        const int NAMES_INFO_SIZE = 8;
        const int FLAGS_SIZE = 4;
        const int UNICODE_NULL = 2;
    }
}
