/*
 * Upload progress state for a block. A sentinel block number of -5 marks a multithreaded upload,
 * and FileCount then holds the thread count instead of a file count.
 */
namespace Codice.Client.Commands
{
    public struct CurrentUploadBlock
    {
        public int UploadedSize;
        public int BlockSize;
        public string Path;
        public long FileSize;
        public int FileCount;
        public int BlockNumber;
        
        const int BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD = -5;

        public void SetMultiThreadUploadInfo(int numThreads)
        {
            BlockNumber = BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD;
            FileCount = numThreads;
        }

        public bool IsMultiThreadUpload()
        {
            return BlockNumber == BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD;
        }

        /// <summary>
        /// Example: after SetMultiThreadUploadInfo(4), BlockNumber is -5 and this returns 4;
        /// otherwise it returns 1. Because this is a struct, changes made on a copy do not reach
        /// the original.
        /// </summary>
        public int GetMultiThreadUploadThreads()
        {
            if (BlockNumber != BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD)
                return 1;
            return FileCount;
        }
    }
}
