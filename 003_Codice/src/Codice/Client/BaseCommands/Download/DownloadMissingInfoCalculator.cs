/*
 * Decides where to fetch revisions whose data is missing on the server being read, and marks
 * entries with no reachable copy as failed. CalculateMissingInfo first drops entries that were
 * already redirected. It then asks the server for a replication source per revision, groups
 * entries by source repository, and resolves each source. For each group it maps revision ids to
 * GUIDs locally, maps the GUIDs back to ids on the source, and rewrites RevIdToDownload. Each
 * failure moves entries into MissingFilesWithoutAvailableData with an error set. bStopOnException
 * makes general errors throw, while unreachable or missing sources fail without throwing. The
 * caller's missingFiles list is changed in place.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.LogWrapper;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    internal static class DownloadMissingInfoCalculator
    {
        /// <summary>
        /// Output of CalculateMissingInfo: one data source per reachable replication repository,
        /// plus each entry that cannot be fetched, with its error text set.
        /// </summary>
        internal class Result
        {
            internal List<DownloadMissingFilesDataSource> MissingFilesSources =
                new List<DownloadMissingFilesDataSource>();
            internal List<DownloadFileInfo> MissingFilesWithoutAvailableData =
                new List<DownloadFileInfo>();
        }

        internal static Result CalculateMissingInfo(
            string server,
            RepId repId,
            List<DownloadFileInfo> missingFiles,
            bool bStopOnException)
        {
            // Returns null only for an empty input; otherwise callers get a Result.
            if (missingFiles.Count == 0)
                return null;

            Result result = new Result();

            FilterRestoringMissingDataFiles(
                server, repId, missingFiles, result.MissingFilesWithoutAvailableData, bStopOnException);

            // Every entry was already redirected and failed, so no server call is needed.
            if (missingFiles.Count == 0)
                return result;

            int calculationStart = Environment.TickCount;

            // Becomes null when the replication source query fails without stopping; the affected
            // entries are then already in MissingFilesWithoutAvailableData.
            result.MissingFilesSources = GetMissingFilesDataSources(
                server, repId, missingFiles, result.MissingFilesWithoutAvailableData, bStopOnException);

            // The count logged is what remains in missingFiles after the earlier removals.
            mLog.DebugFormat(
                "Missing - Calculate sources for {0} missing revisions (--nodata): {1} ms",
                missingFiles.Count,
                (Environment.TickCount - calculationStart));

            return result;
        }

        /// <summary>
        /// An entry whose RevIdToDownload differs from RequestedRevId was already pointed at
        /// another revision and is still missing. It is therefore failed as not found on source
        /// instead of being redirected again.
        /// </summary>
        static void FilterRestoringMissingDataFiles(
            string server,
            RepId repId,
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            string repName = null;

            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = missingFiles.Count - 1; i >= 0; i--)
            {
                if (!missingFiles[i].IsRestoringMissingData())
                    continue;

                // The repository name is looked up lazily, once, and only if some entry needs an
                // error message.
                if (repName == null)
                    repName = GetRepositoryName.TryGet(server, repId);

                DownloadFileInfo downloadFileInfo = missingFiles[i];
                downloadFileInfo.error =
                    DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(
                        server, repName, downloadFileInfo.RequestedRevId, downloadFileInfo.outputfile);

                filesWithoutAvailableData.Add(downloadFileInfo);
                missingFiles.RemoveAt(i);
            }
        }

        static List<DownloadMissingFilesDataSource> GetMissingFilesDataSources(
            string server,
            RepId repId,
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            // Yields one source per entry, in missingFiles order, or null after all entries were
            // failed.
            IList replicationSources = GetReplicationSources(
                server, repId, missingFiles, filesWithoutAvailableData, bStopOnException);

            if (replicationSources == null)
                return null;

            Dictionary<ReplicationSourceInfo, List<DownloadFileInfo>> missingFilesBySource =
                GroupMissingFilesByReplicationSource(
                    server, repId, missingFiles, replicationSources, filesWithoutAvailableData);

            return BuildDownloadMissingDataSources(
                server, repId, missingFilesBySource, filesWithoutAvailableData, bStopOnException);
        }

        static IList GetReplicationSources(
            string server,
            RepId repId,
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            // Each RevIdToDownload equals its RequestedRevId here, since redirected entries were
            // filtered out earlier.
            List<long> missingRevIds = GetRevIdToDownloads(missingFiles);

            try
            {
                // A single call covers all entries, so a failure here fails the whole batch.
                return CmConnection.Get().GetReplicationHandler(server)
                    .GetReplicationSourcesForObjects(repId, missingRevIds);
            }
            catch (Exception ex)
            {
                if (bStopOnException)
                    throw;

                SetAllAsFailedWithCommonError(
                    missingFiles, filesWithoutAvailableData, ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Relies on replicationSources[i] belonging to missingFiles[i]. The returned groups hold
        /// only entries that have a source; entries without one get an error and are added to
        /// filesWithoutAvailableData.
        /// </summary>
        static Dictionary<ReplicationSourceInfo, List<DownloadFileInfo>> GroupMissingFilesByReplicationSource(
            string server,
            RepId repId,
            List<DownloadFileInfo> missingFiles,
            IList replicationSources,
            List<DownloadFileInfo> filesWithoutAvailableData)
        {
            Dictionary<ReplicationSourceInfo, List<DownloadFileInfo>> missingFilesBySource =
                new Dictionary<ReplicationSourceInfo, List<DownloadFileInfo>>(
                    new RepositorySourceEqualityComparer());

            string repName = null;

            for (int i = missingFiles.Count - 1; i >= 0; i--)
            {
                ReplicationSourceInfo replicationSource =
                    (ReplicationSourceInfo)replicationSources[i];

                DownloadFileInfo missingFile = missingFiles[i];

                if (replicationSource == null)
                {
                    if (repName == null)
                        repName = GetRepositoryName.TryGet(server, repId);

                    missingFile.error =
                        DownloadMissingFileErrorMessageBuilder.GetNoReplicationSourceError(
                            server, repName, missingFile.RequestedRevId, missingFile.outputfile);

                    filesWithoutAvailableData.Add(missingFile);
                    continue;
                }

                List<DownloadFileInfo> sourceMissingFiles;
                if (!missingFilesBySource.TryGetValue(
                    replicationSource, out sourceMissingFiles))
                {
                    sourceMissingFiles = new List<DownloadFileInfo>();
                    missingFilesBySource[replicationSource] = sourceMissingFiles;
                }

                sourceMissingFiles.Add(missingFile);
            }

            return missingFilesBySource;
        }

        /// <summary>
        /// Each group is resolved on its own, so an unreachable source fails only its own entries.
        /// </summary>
        static List<DownloadMissingFilesDataSource> BuildDownloadMissingDataSources(
            string server,
            RepId repId,
            Dictionary<ReplicationSourceInfo, List<DownloadFileInfo>> missingFilesBySource,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            List<DownloadMissingFilesDataSource> result =
                new List<DownloadMissingFilesDataSource>(missingFilesBySource.Count);

            foreach (KeyValuePair<ReplicationSourceInfo, List<DownloadFileInfo>> entry
                in missingFilesBySource)
            {
                DownloadMissingFilesDataSource dataSource;

                if (TryBuildDownloadMissingFilesDataSource(
                    server, repId, entry.Key, entry.Value, bStopOnException,
                    filesWithoutAvailableData, out dataSource))
                {
                    result.Add(dataSource);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true with a data source when the source repository resolves and at least one
        /// entry keeps a source revision id. On false, the group's entries have already been moved
        /// to filesWithoutAvailableData.
        /// </summary>
        static bool TryBuildDownloadMissingFilesDataSource(
            string server,
            RepId repId,
            ReplicationSourceInfo source,
            List<DownloadFileInfo> sourceFiles,
            bool bStopOnException,
            List<DownloadFileInfo> filesWithoutAvailableData,
            out DownloadMissingFilesDataSource dataSource)
        {
            dataSource = null;

            // The spec is built from the name and server reported by the source, then resolved to
            // get the repository id on that server.
            RepositorySpec sourceRepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                source.RepositoryName, source.Server);

            try
            {
                RepositoryInfo sourceRepInfo =
                    RepositorySpecResolverProvider.Get().GetRepInfo(sourceRepSpec);

                if (sourceRepInfo == null)
                {
                    SetAllAsFailedWithSourceNotAvailable(
                        source.Server, source.RepositoryName, sourceFiles, filesWithoutAvailableData);
                    return false;
                }

                UpdateDownloadRevisionIds(
                    server, repId, source.Server, sourceRepInfo.Id,
                    source.RepositoryName, sourceFiles, filesWithoutAvailableData, bStopOnException);

                // Entries not found on the source, or failed during id mapping, were removed from
                // sourceFiles; an emptied group yields no data source.
                if (sourceFiles.Count == 0)
                    return false;

                dataSource = new DownloadMissingFilesDataSource(
                    source.Server, sourceRepInfo.Id, sourceFiles);
                return true;
            }
            catch (Exception ex)
            {
                // Unreachable or missing source repositories are failed before bStopOnException is
                // checked, so they never throw.
                if (IsUnavailableRepository(ex))
                {
                    SetAllAsFailedWithSourceNotAvailable(
                        source.Server, source.RepositoryName, sourceFiles, filesWithoutAvailableData);
                    return false;
                }

                if (bStopOnException)
                    throw;

                SetAllAsFailedWithCommonError(
                    sourceFiles, filesWithoutAvailableData, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps each entry to the source repository's revision id by asking the server being read
        /// for object GUIDs, then asking the source server for the ids of those GUIDs.
        /// </summary>
        static void UpdateDownloadRevisionIds(
            string server,
            RepId repId,
            string sourceServer,
            RepId sourceRepId,
            string sourceRepositoryName,
            List<DownloadFileInfo> sourceMissingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            List<long> sourceRevIds = GetSourceRevisionIds(
                server, repId, sourceServer, sourceRepId,
                sourceRepositoryName, sourceMissingFiles,
                filesWithoutAvailableData, bStopOnException);

            // Null means every entry of the group has already been failed.
            if (sourceRevIds == null)
                return;

            UpdateDownloadRevisionIdWithSourceRevId(
                sourceServer, sourceRepositoryName, sourceMissingFiles, sourceRevIds, filesWithoutAvailableData);
        }

        static List<long> GetSourceRevisionIds(
            string server,
            RepId repId,
            string sourceServer,
            RepId sourceRepId,
            string sourceRepositoryName,
            List<DownloadFileInfo> sourceMissingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            // GUIDs come from the server being read, looked up by each entry's current
            // RevIdToDownload.
            Guid[] sourceObjGuids = GetRevisionGuids(
                server, repId, sourceMissingFiles, filesWithoutAvailableData, bStopOnException);

            if (sourceObjGuids == null)
                return null;

            return GetSourceIdsFromGuids(
                sourceObjGuids, sourceServer, sourceRepId,
                sourceRepositoryName, sourceMissingFiles,
                filesWithoutAvailableData, bStopOnException);
        }

        /// <summary>
        /// Treats an unreachable server, or a CmException keyed REP_NOT_FOUND, as a source that is
        /// not available; anything else counts as a general error.
        /// </summary>
        static bool IsUnavailableRepository(Exception ex)
        {
            if (CmSocketError.IsUnreachableServerError(ex))
                return true;

            if (!(ex is CmException))
                return false;

            return ((CmException)ex).KeyMessage == "REP_NOT_FOUND";
        }

        static Guid[] GetRevisionGuids(
            string server,
            RepId repId,
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            List<long> missingRevIds = GetRevIdToDownloads(missingFiles);

            // An empty group has nothing to resolve; null tells the caller to stop without
            // touching any entry.
            if (missingRevIds.Count == 0)
                return null;

            try
            {
                return CmConnection.Get().GetItemHandler(server).GetObjectGuids(
                    repId, missingRevIds.ToArray());
            }
            catch (Exception ex)
            {
                if (bStopOnException)
                    throw;

                SetAllAsFailedWithCommonError(
                    missingFiles, filesWithoutAvailableData, ex.Message);
                return null;
            }
        }

        static List<long> GetSourceIdsFromGuids(
            Guid[] guids,
            string sourceServer,
            RepId sourceRepId,
            string sourceRepositoryName,
            List<DownloadFileInfo> sourceMissingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            bool bStopOnException)
        {
            try
            {
                // The returned ids line up with the GUIDs, one per entry, with -1 for objects the
                // source lacks.
                return CmConnection.Get().GetReplicationHandler(sourceServer)
                    .GetObjectIdsFromGuids(sourceRepId, new List<Guid>(guids));
            }
            catch (Exception ex)
            {
                // A source server that cannot be reached, or that lacks GUID-to-id lookup, fails
                // the group with a specific message regardless of bStopOnException.
                if (CmSocketError.IsUnreachableServerError(ex))
                {
                    SetAllAsFailedWithSourceNotAvailable(
                        sourceServer, sourceRepositoryName, sourceMissingFiles, filesWithoutAvailableData);
                    return null;
                }

                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                {
                    SetAllAsFailedWithErrorMessageFormat(
                        sourceServer,
                        sourceRepositoryName,
                        sourceMissingFiles,
                        filesWithoutAvailableData,
                        DownloadMissingFileErrorMessageBuilder.
                            GetReplicationSourceGuidsResolutionNotSupportedErrorMessageFormat());
                    return null;
                }

                if (bStopOnException)
                    throw;

                SetAllAsFailedWithCommonError(
                    sourceMissingFiles, filesWithoutAvailableData, ex.Message);
                return null;
            }
        }

        static void UpdateDownloadRevisionIdWithSourceRevId(
            string sourceServer,
            string sourceRepositoryName,
            List<DownloadFileInfo> sourceMissingFiles,
            List<long> sourceRevIds,
            List<DownloadFileInfo> filesWithoutAvailableData)
        {
            // Iterates backwards so RemoveAt keeps sourceRevIds[i] aligned with
            // sourceMissingFiles[i] for the entries still to visit. With ids [12, -1, 30], entries
            // 0 and 2 get RevIdToDownload 12 and 30, and entry 1 is failed and removed.
            for (int i = sourceMissingFiles.Count - 1; i >= 0; i--)
            {
                long sourceRevId = sourceRevIds[i];
                DownloadFileInfo missingFile = sourceMissingFiles[i];

                if (sourceRevId != -1)
                {
                    // From here on IsRestoringMissingData is true for this entry, unless the
                    // source id equals the requested one.
                    missingFile.RevIdToDownload = sourceRevId;
                    continue;
                }

                missingFile.error =
                    DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(
                        sourceServer, sourceRepositoryName,
                        missingFile.RequestedRevId, missingFile.outputfile);

                filesWithoutAvailableData.Add(missingFile);
                sourceMissingFiles.RemoveAt(i);
            }
        }

        /// <summary>
        /// Every entry of the group gets the same source-not-available message, naming the source
        /// server and repository.
        /// </summary>
        static void SetAllAsFailedWithSourceNotAvailable(
            string sourceServer,
            string sourceRepositoryName,
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData)
        {
            SetAllAsFailedWithErrorMessageFormat(
                sourceServer,
                sourceRepositoryName,
                missingFiles,
                filesWithoutAvailableData,
                DownloadMissingFileErrorMessageBuilder.GetReplicationSourceNotAvailableErrorMessageFormat());
        }

        /// <summary>
        /// Fills the format for each entry, then empties missingFiles, so a caller holding that
        /// list sees nothing left to download.
        /// </summary>
        static void SetAllAsFailedWithErrorMessageFormat(
            string server,
            string repName,
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            string errorMessageFormat)
        {
            foreach (DownloadFileInfo missingFile in missingFiles)
            {
                missingFile.error =
                    DownloadMissingFileErrorMessageBuilder.GetError(
                        server, repName, missingFile.RequestedRevId, missingFile.outputfile,
                        errorMessageFormat);

                filesWithoutAvailableData.Add(missingFile);
            }

            missingFiles.Clear();
        }

        /// <summary>
        /// Uses the exception text unchanged for every entry, without the path or revision.
        /// </summary>
        static void SetAllAsFailedWithCommonError(
            List<DownloadFileInfo> missingFiles,
            List<DownloadFileInfo> filesWithoutAvailableData,
            string errorMessage)
        {
            foreach (DownloadFileInfo missingFile in missingFiles)
            {
                missingFile.error = errorMessage;
                filesWithoutAvailableData.Add(missingFile);
            }

            missingFiles.Clear();
        }

        static List<long> GetRevIdToDownloads(List<DownloadFileInfo> missingFiles)
        {
            List<long> result = new List<long>(missingFiles.Count);

            foreach (DownloadFileInfo missingFile in missingFiles)
                result.Add(missingFile.RevIdToDownload);

            return result;
        }

        /// <summary>
        /// Equality needs an exact repository name and a case-insensitive server. Hashing only the
        /// name keeps equal sources on the same hash, since a hash of the server would differ by
        /// letter case.
        /// </summary>
        class RepositorySourceEqualityComparer : IEqualityComparer<ReplicationSourceInfo>
        {
            bool IEqualityComparer<ReplicationSourceInfo>.Equals(
                ReplicationSourceInfo x, ReplicationSourceInfo y)
            {
                if (x == y)
                    return true;

                if ((x == null) || (y == null))
                    return false;

                if (x.RepositoryName != y.RepositoryName)
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            int IEqualityComparer<ReplicationSourceInfo>.GetHashCode(
                ReplicationSourceInfo obj)
            {
                // Null sources and null names all share the hash -1.
                if ((obj == null) || (obj.RepositoryName == null))
                    return -1;

                return obj.RepositoryName.GetHashCode();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
    }
}
