/*
 * Builds one Git object entirely in a fixed in-memory buffer, hashes it, and copies the output
 * bytes to the loose-object folder unless that id is already stored. BlobBuilder uses it for small
 * blobs, and TreeBuilder and CommitBuilder use it for their objects. mBuffer and the hash are
 * reused on every call, so calls must not overlap.
 */
using System.IO;
using System.Security.Cryptography;
using LibGit2Sharp;

namespace Codice.Foreign
{
    /// <summary>
    /// <para>Class to create objects in memory</para>
    /// </summary>
    public class MemoryObjectBuilder
    {
        public MemoryObjectBuilder(IObjectBuilderStreamAdapter adapter, string outputFolder)
        {
            mStreamAdapter = adapter;
            mOutputFolder = outputFolder;
        }

        internal ObjectId WriteObject(GitObjectType type, byte[] buffer, int length)
        {
            mShaProvider.Initialize();
            // The MemoryStream wraps mBuffer directly, so output cannot grow past 3 MB. The bytes
            // stay in mBuffer for WriteObjectInDisk to copy.
            Stream stream = new MemoryStream(mBuffer);

            try
            {
                stream = mStreamAdapter.PrepareStreamForHeader(stream);
                GitObjectWriter.WriteHeader(type, length, stream, mShaProvider);

                var deflater = mStreamAdapter.PrepareStreamForData(stream);
                GitObjectWriter.WriteData(buffer, length, deflater, mShaProvider);
                mShaProvider.TransformFinalBlock(new byte[0], 0, 0);

                ObjectId id = new ObjectId(mShaProvider.Hash);
                // Finish flushes the remaining compressed bytes without closing, and
                // stream.Position is then taken as the count of bytes to store.
                deflater.Finish();

                WriteObjectInDisk(id.Sha, stream.Position, mOutputFolder);

                return id;
            }
            finally
            {
                stream.Close();
            }
        }

        void WriteObjectInDisk(string sha, long length, string outputFolder)
        {
            string finalObjectPath;
            if (!GitObjectWriter.TryGetFinalOutputPath(sha, mOutputFolder, out finalObjectPath))
                return;

            using (var fileStream = new FileStream(finalObjectPath, FileMode.CreateNew))
            {
                fileStream.Write(mBuffer, 0, (int)length);
            }
        }

        internal const int MAX_OBJECT_SIZE = 1 << 21; // 2 Mb

        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();
        /// <summary>
        /// 2 MB plus 1 MB of room for the header and for compressed output larger than its input.
        /// </summary>
        byte[] mBuffer = new byte[MAX_OBJECT_SIZE + (1 << 20)]; // 3 Mb
        IObjectBuilderStreamAdapter mStreamAdapter;
        string mOutputFolder;
    }
}
