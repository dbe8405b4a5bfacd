/*
 * Turns a file on disk into a Git blob object and returns its id. Build picks one of three paths.
 * A missing file becomes an empty blob and logs a warning. A file shorter than
 * MemoryObjectBuilder.MAX_OBJECT_SIZE is read whole into mBuffer and handed to the memory builder.
 * Anything larger is streamed in mBuffer-sized chunks through the disk builder. BuildLfsBlob
 * stores a Git LFS pointer text instead of the file content. mBuffer and both builders are reused
 * across calls, so one instance must not build two blobs at once.
 */
using System.IO;

using LibGit2Sharp;

using Codice.LogWrapper;

namespace Codice.Foreign
{
    public class BlobBuilder
    {
        public BlobBuilder(
            MemoryObjectBuilder memoryObjBuilder,
            DiskObjectBuilder diskObjBuilder)
        {
            mMemoryBuilder = memoryObjBuilder;
            mDiskBuilder = diskObjBuilder;
        }

        /// <summary>
        /// Passes an empty name, so a missing file is logged as "unknown_name".
        /// </summary>
        public ObjectId BuildForTesting(string inputPath)
        {
            return Build(inputPath, string.Empty);
        }

        internal ObjectId Build(
            string inputPath,
            string name)
        {
            // A path that does not exist does not throw; the caller gets the id of the empty blob
            // instead.
            if (!File.Exists(inputPath))
            {
                if (string.IsNullOrEmpty(name))
                    name = "unknown_name";
                ObjectId emptyBlobId = BuildEmptyBlob();
                mLog.WarnFormat("The blob with name '{0}' couldn't be downloaded. " +
                    "It will be added as an empty blob with sha {1}", name, emptyBlobId.Sha);
                return emptyBlobId;
            }

            using (var inputStream = new FileStream(
                inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The comparison is strict, so a file of exactly MAX_OBJECT_SIZE bytes (2,097,152)
                // goes to the disk path.
                if (inputStream.Length < MemoryObjectBuilder.MAX_OBJECT_SIZE)
                    return WriteSmallBlob(inputStream);

                return WriteLargeBlob(inputStream);
            }
        }

        internal ObjectId BuildLfsBlob(string oid, long size)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("version https://git-lfs.github.com/spec/v1\n");
            sb.AppendFormat("oid sha256:{0}\n", oid);
            sb.AppendFormat("size {0}\n", size);
            string objectContent = sb.ToString();

            // The pointer text is encoded into mBuffer, and only the first objectLength bytes are
            // hashed and stored.
            int objectLength = System.Text.Encoding.UTF8.GetBytes(
                sb.ToString(), 0, objectContent.Length, mBuffer, 0);

            return mMemoryBuilder.WriteObject(
                GitObjectType.Blob, mBuffer, objectLength);
        }

        internal ObjectId BuildEmptyBlob()
        {
            return mMemoryBuilder.WriteObject(
                GitObjectType.Blob, new byte[0], 0);
        }

        private ObjectId WriteSmallBlob(FileStream stream)
        {
            int objectLength = (int)stream.Length;
            stream.Read(mBuffer, 0, objectLength);

            return mMemoryBuilder.WriteObject(
                GitObjectType.Blob, mBuffer, objectLength);
        }

        private ObjectId WriteLargeBlob(FileStream inputStream)
        {
            var diskFileBuilder = mDiskBuilder;
            // Initialize gives a fresh temporary file and resets the hash. The header must go out
            // before any data because it carries the total length, which the hash also covers.
            diskFileBuilder.Initialize();

            try
            {
                diskFileBuilder.WriteHeader(
                    GitObjectType.Blob, inputStream.Length);

                int read;
                while ((read = inputStream.Read(mBuffer, 0, mBuffer.Length)) != 0)
                {
                    diskFileBuilder.WriteData(mBuffer, read);
                }

                return diskFileBuilder.WriteObject();
            }
            finally
            {
                // Runs on success and on failure, so the compression stream over the temporary
                // file is closed either way.
                diskFileBuilder.Finish();
            }
        }

        static ILog mLog = LogManager.GetLogger("Git");

        /// <summary>
        /// 2 &lt;&lt; 20 is 2 MB, so the buffer is 4 MB, enough to hold any small blob read in one
        /// go.
        /// </summary>
        byte[] mBuffer = new byte[MemoryObjectBuilder.MAX_OBJECT_SIZE + (2 << 20)];
        MemoryObjectBuilder mMemoryBuilder;
        DiskObjectBuilder mDiskBuilder;
    }
}
