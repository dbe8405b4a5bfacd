/*
 * Shared helpers for writing Git objects. They build the "type length\0" header, feed every
 * written byte into an optional SHA-1 before the stream sees it, and map a SHA to its place in a
 * loose-object folder. DiskObjectBuilder and MemoryObjectBuilder both use them, so an object id
 * always covers the header plus the uncompressed content, whatever the stream does.
 */
using System.IO;
using System.Security.Cryptography;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public static class GitObjectWriter
    {
        /// <summary>
        /// The first two hex characters name the subfolder and the rest name the file, so "ab12..."
        /// maps to objectsFolder/ab/12...; a missing subfolder is created here. Returns true when
        /// the object should be written and false when its file already exists.
        /// </summary>
        public static bool TryGetFinalOutputPath(string sha, string objectsFolder, out string path)
        {
            string objectFolder = Path.Combine(objectsFolder, sha.Substring(0, 2));
            bool bObjectFolderExists = true;

            if (!Directory.Exists(objectFolder))
            {
                bObjectFolderExists = false;
                Directory.CreateDirectory(objectFolder);
            }

            path = Path.Combine(objectFolder, sha.Substring(2));

            return !bObjectFolderExists || !File.Exists(path);
        }

        public static void WriteHeader(GitObjectType type, long length, Stream stream)
        {
            WriteHeader(type, length, stream, null);
        }

        internal static void WriteHeader(
            GitObjectType type,
            long length,
            Stream stream,
            SHA1CryptoServiceProvider shaProvider)
        {
            byte[] headerBytes = GetHeader(type, length);
            WriteData(headerBytes, headerBytes.Length, stream, shaProvider);
        }

        internal static void WriteData(
            byte[] buffer,
            int length,
            Stream stream,
            SHA1CryptoServiceProvider shaProvider)
        {
            if (shaProvider != null)
                shaProvider.TransformBlock(buffer, 0, length, buffer, 0);

            stream.Write(buffer, 0, length);
        }

        static byte[] GetHeader(GitObjectType type, long length)
        {
            string typeString = GetStringType(type);

            // A 12-byte blob, for example, gives "blob 12" followed by a NUL byte, ASCII encoded.
            string headerString = string.Format("{0} {1}\0", typeString, length);
            return System.Text.Encoding.ASCII.GetBytes(headerString);
        }

        static string GetStringType(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Blob: return "blob";
                case GitObjectType.Tree: return "tree";
                case GitObjectType.Commit: return "commit";
                case GitObjectType.Tag: return "tag";
                default:
                    throw new ForeignSCMLocalizableException(
                        "BisyncTypeWithoutBuilder", type.ToString());
            }
        }
    }
}
