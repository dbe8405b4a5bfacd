/*
 * Reads a fast-import file through a small buffer, for both line parsing and raw byte reads. It
 * tracks the logical read position in mVirtualPosInFile, separately from the FileStream position.
 * Blob contents are skipped during parsing: LocateBlob records each blob's offset and jumps past
 * it. Later, StartBlobRead, ReadBlobFragment and EndBlobRead, or SaveBlobToFile, seek to that
 * offset and restore the previous stream position. Because ReadBuffer refills from the stream's
 * current position, every blob read must be bracketed this way so that parsing resumes where it
 * stopped.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands.Import;
using Codice.Utils;

namespace Codice.Client.BaseCommands.FastImport
{
    class ImportFileReader
    {
        /// <summary>
        /// Holds the last parsed line. Raw reads and blob skips reset it to null, so GetCurrentLine
        /// then reads a fresh line.
        /// </summary>
        string mCurrentLine = null;
        /// <summary>
        /// Collects the bytes of one line before they are decoded.
        /// </summary>
        byte[] mLineBuffer = new byte[1000];

        /// <summary>
        /// Logical file offset of the next unread byte; Eof compares it with mFileSize.
        /// </summary>
        long mVirtualPosInFile = 0;
        /// <summary>
        /// Index of the next unread byte in mBuffer; a value of mBuffer.Length forces a refill on
        /// the next ReadByte.
        /// </summary>
        long mPosInBuffer = 0;
        byte[] mBuffer = new byte[200];

        byte[] mCopyStreamBuffer = new byte[32768];

        Stream mInput;
        /// <summary>
        /// ReadByte also returns this at end of file, which is what ends the line loop there.
        /// </summary>
        byte Eol = (byte)'\n';

        long mFileSize;

        internal static int TimeNextLine;
        internal static int TimeRead;
        internal static int BytesRead;
        internal static int TimeSkipping;

        static string[] directoryFiles;

        internal void Open(string fileName)
        {
            mInput = new FileStream(
                fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            mFileSize = mInput.Length;

            ReadBuffer();
        }

        internal void Close()
        {
            mInput.Close();
        }

        internal string GetCurrentLine()
        {
            if (mCurrentLine == null)
                return GetNextLine();

            return mCurrentLine;
        }

        internal string GetNextLine()
        {
            return GetNextLine(System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Gathers bytes up to the next newline and decodes them. Empty lines are skipped until a
        /// non-empty line or end of file. Because ReadByte yields Eol at end of file, a last line
        /// without a newline still ends, and an empty string is returned when nothing is left.
        /// </summary>
        string GetNextLine(System.Text.Encoding enc)
        {
            int currentTime = System.Environment.TickCount;

            int iLineBufferIndex = 0;

            do
            {
                byte nByte;

                while ((nByte = ReadByte()) != Eol)
                {
                    mLineBuffer[iLineBufferIndex++] = nByte;
                }

                mCurrentLine = enc.GetString(mLineBuffer, 0, iLineBufferIndex);
            } while (!Eof && mCurrentLine == String.Empty);

            TimeNextLine += System.Environment.TickCount - currentTime;

            return mCurrentLine;
        }

        /// <summary>
        /// Reads at most one buffer's worth, and no more than remains in the file; e.g. with 150
        /// bytes left, only 150 are read. At end of file it returns without resetting mPosInBuffer.
        /// Re-syncing mVirtualPosInFile to the stream position is what makes the seek in LocateBlob
        /// take effect.
        /// </summary>
        void ReadBuffer()
        {
            long nBytesToBeRead =
                mInput.Position + mBuffer.Length < mFileSize ?
                    mBuffer.Length : mFileSize - mInput.Position;

            if (nBytesToBeRead == 0)
                return;

            mVirtualPosInFile = mInput.Position;

            int iTime = Environment.TickCount;
            mInput.Read(mBuffer, 0, (int)nBytesToBeRead);
            TimeRead += Environment.TickCount - iTime;
            BytesRead += (int)nBytesToBeRead;

            mPosInBuffer = 0;
        }

        /// <summary>
        /// Copies up to count bytes into buffer starting at index, refilling as needed, and stops
        /// early at end of file. Each pass copies the smallest of what the buffer holds, what the
        /// caller still wants and what remains in the file. It returns the number of bytes copied.
        /// </summary>
        internal int Read(byte[] buffer, int index, int count)
        {
            // don't let mCurrentLine run out of sync from the actual position in the file
            mCurrentLine = null;

            int nReadBytes = 0;
            while (nReadBytes < count)
            {
                if (Eof)
                    break;

                int nBytesToBeRead = count - nReadBytes;
                long nBytes = mPosInBuffer + nBytesToBeRead < mBuffer.Length ?
                    nBytesToBeRead : mBuffer.Length - mPosInBuffer;
                nBytes = Math.Min(nBytes, mFileSize - mVirtualPosInFile);

                if (nBytes > 0)
                {
                    for (int i = 0; i < nBytes; i++)
                        buffer[nReadBytes + index + i] = mBuffer[mPosInBuffer + i];

                    nReadBytes += (int)nBytes;
                }

                mVirtualPosInFile += nBytes;
                mPosInBuffer += nBytes;

                if (nReadBytes < count)
                {
                    ReadBuffer();
                }
            }

            return nReadBytes;
        }

        /// <summary>
        /// Records the blob's start offset and moves past its Size bytes without reading them.
        /// </summary>
        internal void LocateBlob(Blob blob)
        {
            // Blobs don't end in Eol, so mCurrentLine would be left out
            // of sync from mVirtualPosInFile (the real one) during the setup
            mCurrentLine = null;

            int iTime = System.Environment.TickCount;

            blob.Position = mVirtualPosInFile;

            // For example, with mPosInBuffer 50, Size 100 and a 200-byte buffer, mPosInBuffer
            // becomes 150.
            if (mPosInBuffer + blob.Size < mBuffer.Length)
            {
                // Blob is inside the current buffer. We just advance pointers
                mPosInBuffer += blob.Size;
                mVirtualPosInFile += blob.Size;
            }
            else
            {
                // Forget about the current buffer - Ignore its bytes

                mVirtualPosInFile += blob.Size;

                // The stream is seeked past the blob, and mPosInBuffer is set to the end so that
                // the next ReadByte refills from the new position.
                mInput.Position = mVirtualPosInFile;

                mPosInBuffer = mBuffer.Length;
            }

            TimeSkipping += System.Environment.TickCount - iTime;
        }

        /// <summary>
        /// Seeks the stream to the blob's start and returns the prior position for EndBlobRead.
        /// mBuffer and the logical position are untouched, so line parsing is consistent again once
        /// that position is restored.
        /// </summary>
        internal long StartBlobRead(Blob b)
        {
            long previousInputPosition = mInput.Position;
            mInput.Position = b.Position;

            return previousInputPosition;
        }

        internal void EndBlobRead(long savedPos)
        {
            mInput.Position = savedPos;
        }

        /// <summary>
        /// Reads straight from the stream, bypassing mBuffer; it may return fewer than size bytes.
        /// </summary>
        internal int ReadBlobFragment(int size, byte[] buffer)
        {
            return mInput.Read(buffer, 0, size);
        }

        /// <summary>
        /// Fills the whole buffer with random bytes and reports its full length.
        /// </summary>
        internal int MadeUpRandomData(byte[] buffer)
        {
            Random rand = new Random(Environment.TickCount);
            rand.NextBytes(buffer);

            return buffer.Length;
        }

        /// <summary>
        /// The file list is cached in a static field on the first call, so later calls reuse it
        /// whatever directoryPath they pass. A random entry is returned.
        /// </summary>
        internal string GetFileDataPath(string directoryPath)
        {
            if (directoryFiles == null)
                directoryFiles = GetFiles(directoryPath);

            return directoryFiles[(int)getRandomNumber(0, directoryFiles.Length)];
        }

        /// <summary>
        /// Reads the whole file into buffer from offset 0 and returns the file's length, so the
        /// buffer must be at least that long.
        /// </summary>
        internal int ReadFileData(string filePath, byte[] buffer)
        {
            FileStream input = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int length = (int)input.Length;
                int read;

                int i = 0;
                while ((read = input.Read(buffer, i, length - i)) > 0)
                    i += read;

                return length;
            }
            finally
            {
                input.Close();
            }
        }

        /// <summary>
        /// Copies Size bytes starting at the blob's offset into a new temp file that keeps the
        /// path's extension, records it in b.TmpFile, and restores the stream position even on
        /// failure.
        /// </summary>
        internal void SaveBlobToFile(string path, Blob b)
        {
            b.TmpFile = BaseServices.GetTmpFilePathWithExtension(Path.GetExtension(path));

            long prevPos = StartBlobRead(b);

            try
            {
                FileStream output = new FileStream(b.TmpFile, FileMode.Create, FileAccess.Write);
                CopyStream(mInput, output, b.Size);
                output.Close();
            }
            finally
            {
                EndBlobRead(prevPos);
            }
        }

        // Copies input to output. DOES NOT close either of them.
        void CopyStream(Stream input, Stream output, long size)
        {
            long copied = 0;

            while (copied < size)
            {
                long left = size - copied;

                int iSizeToRead = left < mCopyStreamBuffer.Length ?
                    (int)left : mCopyStreamBuffer.Length;

                // A zero-byte read before size is reached ends the copy early.
                int readBytes = input.Read(mCopyStreamBuffer, 0, iSizeToRead);
                if (readBytes <= 0)
                    break;

                output.Write(mCopyStreamBuffer, 0, readBytes);
                copied += readBytes;
            }
        }

        internal bool Eof
        {
            get { return mVirtualPosInFile >= mFileSize; }
        }

        /// <summary>
        /// Returns Eol instead of throwing at end of file, including when a refill finds nothing
        /// left.
        /// </summary>
        byte ReadByte()
        {
            if (Eof)
                return Eol;

            if (mPosInBuffer >= mBuffer.Length)
            {
                ReadBuffer();

                if (Eof)
                    return Eol;
            }

            mVirtualPosInFile++;

            return mBuffer[mPosInBuffer++];
        }

        string[] GetFiles(string directoryPath)
        {
            return Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories);
        }

        double getRandomNumber(double minimum, double maximum)
        {
            Random random = new Random();

            return random.NextDouble() * (maximum - minimum) + minimum;
        }
    }
}
