/*
 * Stores one UTC DateTime as its tick count at the start of a file that several processes can
 * share. Each Read and Write opens the file, holds an in-process lock and takes the FileMutex byte
 * lock for the operation. An empty file reads as DateTime.MinValue plus one second and an
 * unreadable one as DateTime.MinValue. Write errors are logged, not thrown.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class FileTimestamp
    {
        public FileTimestamp(string path)
        {
            mFilePath = path;
        }

        public DateTime Read()
        {
            // OpenOrCreate means the first Read creates an empty file, which reads as the
            // one-second value.
            using (FileStream stream = new FileStream(mFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.ReadWrite))
            {
                lock(mLock)
                {
                    FileMutex.Lock(stream);
                    try
                    {
                        return ReadDateTime(stream, mFilePath);
                    }
                    finally
                    {
                        FileMutex.UnLock(stream);
                    }
                }
            }
        }

        public void Write(DateTime utcNow)
        {
            lock(mLock)
            {
                using (FileStream stream = new FileStream(mFilePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite))
                {
                    lock (mLock)
                    {
                        FileMutex.Lock(stream);
                        try
                        {
                            WriteDateTime(stream, utcNow, mFilePath);
                        }
                        finally
                        {
                            FileMutex.UnLock(stream);
                        }
                    }
                }
            }
        }

        static DateTime ReadDateTime(FileStream stream, string filePath)
        {
            // Both fallback values are earlier than any real current UTC time, so a caller that
            // compares them with its own time sees them as old.
            if (stream.Length == 0)
                return DateTime.MinValue.AddSeconds(1);

            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                // The stored ticks are read back as UTC, whatever kind of DateTime was written.
                return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to read timestamp of file '{0}': {1}",
                    filePath, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return DateTime.MinValue;
            }
        }

        static void WriteDateTime(FileStream stream, DateTime utcNow, string filePath)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            try
            {
                // The value is written from the start of the newly opened stream, overwriting the
                // previous one in place.
                writer.WriteInt64(utcNow.Ticks);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to update timestamp of file '{0}' to {1:s}: {2}",
                    filePath, utcNow, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                // Flushed in the finally, so the bytes reach the file before the byte lock is
                // released and the stream is closed.
                writer.Flush();
            }
        }

        readonly string mFilePath;
        readonly object mLock = new object();

        static ILog mLog = LogManager.GetLogger("datalayerfs");

    }
}
