/*
 * Reads revision data that lives in bucket files on disk rather than in the packet. The packet
 * carries an ExternalDataInfo, and FindExternalData looks for the segment's bucket file under each
 * location in the externaldata.conf catalog. If none holds it, the lookup asks through the static
 * OnDataNeeded callback via a shared RequestExternalDataPath. A path the user supplies is appended
 * to the catalog, so later lookups find it without asking. Purged data and unresolved buckets
 * surface as CmClientException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

using Codice.Client.Common;
using Codice.Client.Commands;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Download
{
    public class ExternalData
    {
        /// <summary>
        /// Serialises prompts for bucket locations. Each instance remembers which volumes the user
        /// could not supply and whether asking again is allowed.
        /// </summary>
        public class RequestExternalDataPath
        {
            public string AskUserForExtenalDataPath(
                ulong segment, 
                ExternalDataInfo external,
                string fileSpec,
                OnExternalDataNeeded onDataNeeded)
            {
                // Only one prompt runs at a time. The catalog is searched again inside the lock
                // because a path added by another thread's prompt may already cover this segment.
                lock (mLock)
                {
                    string file = FindBucket(external, segment);
                    if (file != null)
                        return file;

                    // Once the user has said not to ask again, or this volume already came back
                    // with no path, the failure is thrown without prompting.
                    if (!mbAskAgain || mVolumesNotFound.ContainsKey(external.Volume))
                        throw BuildUnableToRetrieveDataException(segment, external, fileSpec);

                    OnExternalDataNeededResult setPathResult = 
                        onDataNeeded.Invoke(external, fileSpec, segment);

                    // The AskAgain answer is recorded before the path is checked, so it takes
                    // effect even when this prompt fails.
                    mbAskAgain = setPathResult.AskAgain;

                    if (string.IsNullOrEmpty(setPathResult.Path))
                    {
                        // The volume is remembered so later segments from it fail at once; only
                        // the key matters.
                        mVolumesNotFound.Add(external.Volume, null);
                        throw BuildUnableToRetrieveDataException(segment, external, fileSpec);
                    }

                    // The supplied folder must contain this segment's bucket file; otherwise
                    // nothing is recorded in the catalog.
                    file = FindBucket(external, segment, setPathResult.Path);
                    if (file == null)
                        throw BuildUnableToRetrieveDataException(segment, external, fileSpec);

                    UpdateBucketCatalog(setPathResult.Path);

                    return file;
                }
            }

            object mLock = new object();
            Dictionary<Guid, object> mVolumesNotFound = new Dictionary<Guid, object>();
            bool mbAskAgain = true;
        }

        public static int ReadExternalData(
            ref PacketFileReader.FileData data,
            string outputFile,
            RequestExternalDataPath requestExternalDataPath)
        {
            // Data that does not parse into an ExternalDataInfo becomes an unable-to-retrieve
            // error with an empty file name and comment.
            ExternalDataInfo externalInfo = ExternalDataInfo.FromByteArray(data.Data);

            if (externalInfo == null)
                throw BuildUnableToRetrieveDataException(data.segment, externalInfo, outputFile);

            return ReadExternalData(
                externalInfo,
                ref data,
                outputFile,
                requestExternalDataPath);
        }

        public static int ReadExternalData(
            ExternalDataInfo externalData,
            ref PacketFileReader.FileData data,
            string fileSpec,
            RequestExternalDataPath requestExternalDataPath)
        {
            if (externalData == null)
                throw BuildUnableToRetrieveDataException(data.segment, externalData, fileSpec);
            
            string file = FindExternalData(
                data.objId, data.segment, externalData, fileSpec, requestExternalDataPath);

            if (file == null)
                throw BuildUnableToRetrieveDataException(data.segment, externalData, fileSpec);

            return ReadExternalDataBucket(file, externalData, ref data);
        }

        public static string FindExternalData(
            long revId,
            ulong segment, 
            ExternalDataInfo external,
            string fileSpec,
            RequestExternalDataPath requestExternalDataPath)
        {
            // Purged data fails immediately, without searching any location.
            if (external.IsPurgedData)
                throw BuildPurgedDataException(revId, fileSpec);

            string file = FindBucket(external, segment);
            if (file != null)
                return file;

            // With no OnDataNeeded callback registered, a bucket not found in the catalog is an
            // error rather than a prompt.
            if (OnDataNeeded == null)
                throw BuildUnableToRetrieveDataException(segment, external, fileSpec);

            return requestExternalDataPath.AskUserForExtenalDataPath(
                segment,
                external,
                fileSpec,
                OnDataNeeded);
        }

        public static CmClientException BuildPurgedDataException(long revId, string file)
        {
            return new CmClientException(
                "ERROR_ARCHIVE_CANT_RETRIEVE_PURGED_DATA",
                file, revId);
        }

        /// <summary>
        /// Accepts a null ExternalDataInfo and then uses empty strings for the bucket file name and
        /// the comment.
        /// </summary>
        public static CmClientException BuildUnableToRetrieveDataException(
            ulong segment, ExternalDataInfo external, string file)
        {
            string fileName = external != null ? external.GetFileName(segment) : string.Empty;
            string comment = external != null ? external.Comment : string.Empty;

            return new CmClientException(
                "ERROR_ARCHIVE_CANT_RETRIEVE_DATA",
                fileName, comment, file);
        }

        static string FindBucket(ExternalDataInfo externalData, ulong segment)
        {
            foreach (string location in GetBucketLocations())
            {
                string file = FindBucket(externalData, segment, location);
                if (file != null)
                    return file;
            }

            return null;
        }

        static string FindBucket(ExternalDataInfo externalData, ulong segment, string path)
        {
            // Empty catalog entries are skipped instead of being combined into a relative path.
            if (path == string.Empty)
            {
                return null;
            }

            string bucketPath = Path.Combine(path, externalData.GetFileName(segment));

            if (File.Exists(bucketPath))
                return bucketPath;

            return null;
        }

        /// <summary>
        /// Opens the bucket, reads this volume's data into data and always closes the reader. Any
        /// exception is caught, and 1 is returned in place of the reader's own result.
        /// </summary>
        static int ReadExternalDataBucket(
            string file, ExternalDataInfo externalData, ref PacketFileReader.FileData data)
        {
            ExternalStorageDataReader reader = null;

            try
            {
                reader = new ExternalStorageDataReader(file);
                return reader.Read(externalData.Volume, ref data);
            }
            catch (Exception)
            {
                return 1;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        static IList GetBucketLocations()
        {
            string externalCatalog = ConfigFileLocation.GetConfigFilePath(EXTERNALDATA_FILE_NAME);
            return ExternalDataConfiguration.GetExternalDataLocations(externalCatalog);
        }

        /// <summary>
        /// Appends the path as a new line to externaldata.conf. An IOException is only logged, so
        /// the caller still gets the file it found.
        /// </summary>
        static void UpdateBucketCatalog(string path)
        {
            string externaldataFilename = ConfigFileLocation.GetConfigFilePath(EXTERNALDATA_FILE_NAME);
            TextWriter writer = null;
            try
            {
                writer = new StreamWriter(externaldataFilename, true);
                writer.WriteLine(path);
            }
            catch (IOException ex)
            {
                mLog.ErrorFormat(
                    "Error updating the bucket catalog {0} {1}",
                    externaldataFilename, ex.Message);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ExternalData");

        static string EXTERNALDATA_FILE_NAME = "externaldata.conf";
        /// <summary>
        /// Process-wide callback used to ask for a bucket location; when it is null, missing
        /// buckets are not prompted for.
        /// </summary>
        public static OnExternalDataNeeded OnDataNeeded = null;
    }
}
