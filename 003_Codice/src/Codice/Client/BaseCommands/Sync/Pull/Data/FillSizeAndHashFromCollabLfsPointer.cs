/*
 * Fills in the size and MD5 hash of pull check-in data whose hash is still empty, by parsing the
 * pointer text file at its DiskPath. FillParallel runs Fill over the list with a bounded number of
 * threads and updates each item in place. Fill scans the file for the oid md5, size and uc_md5
 * lines, logs when the two MD5 values differ, and turns the hexadecimal oid into hash bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class FillSizeAndHashFromCollabLfsPointer
    {
        /// <summary>
        /// Items are independent, so they are filled concurrently. An exception rethrown by Fill
        /// surfaces from Parallel.ForEach wrapped in an AggregateException.
        /// </summary>
        public static void FillParallel(
            IList<GitPullerNewDataCheckinData> newData,
            int numThreads)
        {
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = numThreads;

            Parallel.ForEach(newData, parallelOptions, Fill);
        }

        static void Fill(GitPullerNewDataCheckinData ciData)
        {
            try
            {
                // Items that already carry a hash are left untouched.
                if (!ciData.Hash.IsEmpty)
                    return;

                if (String.IsNullOrEmpty(ciData.DiskPath))
                {
                    mLog.Fatal("Found new checkin data both without Hash and DiskPath!");
                    return;
                }

                string oidMd5 = string.Empty;
                string size = string.Empty;
                string ucMd5 = string.Empty;
                string line = null;

                using (var fs = new FileStream(ciData.DiskPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    // Each prefix is removed by its length, so "size 1234" yields "1234". A later
                    // line with the same prefix overwrites an earlier one.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("oid md5:"))
                        {
                            oidMd5 = line.Substring(8);
                            continue;
                        }

                        if (line.StartsWith("size "))
                        {
                            size = line.Substring(5);
                            continue;
                        }

                        if (line.StartsWith("uc_md5 "))
                        {
                            ucMd5 = line.Substring(7);
                            continue;
                        }
                    }
                }

                // A mismatch is only logged; the hash is still taken from the oid line.
                if (oidMd5 != ucMd5)
                {
                    mLog.FatalFormat("Found a blob in which oidMd5 and ucMd5 don't match!" +
                        "{0}" +
                        "oidMd5: {1}{0}" +
                        "ucMd5: {2}{0}",
                        Environment.NewLine,
                        oidMd5,
                        ucMd5);
                }

                // A missing size line leaves size empty, so Int64.Parse throws; the catch then
                // logs the file content and rethrows.
                ciData.Size = Int64.Parse(size);
                ciData.Hash = new HashInfo(
                    HashAlgorithmType.Md5, Convert.FromBase64String(ConvertHexToBase64(oidMd5)));
            }
            catch (Exception ex)
            {
                mLog.FatalFormat("There was an error parsing the blob content: {1}{0}" +
                    "Blob content:{0}" +
                    "{2}",
                    Environment.NewLine,
                    ex.Message,
                    File.ReadAllText(ciData.DiskPath));
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Parses the first 32 hex characters into 16 bytes, two at a time; the constant 16 is also
        /// the radix passed to Convert.ToByte, so "0a" becomes 10. Only the first 16 bytes of the
        /// pooled buffer are encoded, and the finally block returns the buffer to the pool.
        /// </summary>
        static string ConvertHexToBase64(string hashInHex)
        {
            byte[] result = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(MD5_HASH_LENGTH);
            try
            {
                for (int i = 0; i < MD5_HASH_LENGTH; i++)
                {
                    result[i] = Convert.ToByte(hashInHex.Substring(i * 2, 2), MD5_HASH_LENGTH);
                }

                return Convert.ToBase64String(result, 0, MD5_HASH_LENGTH);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(result);
            }
        }

        const int MD5_HASH_LENGTH = 16;
        static readonly ILog mLog = LogManager.GetLogger("CalculateCollabBlobHashes");
    }
}
