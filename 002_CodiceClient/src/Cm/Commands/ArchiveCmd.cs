/*
 * Copies the data of chosen file revisions into a local archive file and registers that archive on
 * the server, or, with --restore, writes archived data back into the repository. Execute picks the
 * mode. Both modes first turn every remaining argument into an ArchiveEntry through
 * GetArchiveEntries. Archiving streams each revision through an ArchiveFileDownloader and sends
 * the resulting segment list to ArchiveData. Restoring first runs CheckDataIsArchived, which
 * stores each revision's external data info on its entry, and then UnarchiveData writes every
 * segment back inside one server transaction.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Archive;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal partial class ArchiveCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ARCHIVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ARCHIVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ARCHIVE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // These options are passed to CheckCommandOptions.Check. When the check fails, its
            // error text is shown and the command exits with 1 before Archive or Unarchive runs.
            string[] incorrectOption = new string[] {"-f", "--file", "--restore"};
            string error;
            if (!CheckCommandOptions.Check(cla, incorrectOption, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // Only the presence of --restore matters here: it selects Unarchive. Both paths read
            // the remaining arguments as revision specs.
            int rc = (cla["--restore"] == null) ? 
                Archive(notifier, cla, UnityOrgResolver) : 
                Unarchive(notifier, cla, UnityOrgResolver);

            if (rc != 0)
                return rc;

            string strMessage = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.OperationFinishedSuccessfully);

            notifier.NotifyMessage(strMessage);
            return rc;
        }

        /// <summary>
        /// Builds the entries, downloads each revision into targetPath/file, then sends the segment
        /// list to ArchiveData with a new archive id, the comment and the bare file name. Missing
        /// arguments return 1. Other failures in the code shown here surface as exceptions, not as
        /// return codes.
        /// </summary>
        int Archive(ICmdNotifier notifier,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            string description = GetComment(cla);

            string file = (cla["-f"] != null) ? cla["-f"] : cla["--file"];
            string targetPath = Environment.CurrentDirectory;
            // A given path is split into an absolute folder and a file name. For example, -f
            // backups/ sets targetPath to the full backups folder and leaves the name empty, so
            // the next check supplies the default name.
            if (!string.IsNullOrEmpty(file))
            {
                file = Path.GetFullPath(file);
                targetPath = Path.GetDirectoryName(file);
                file = Path.GetFileName(file);
            }
            // The default name is a twelve-digit local timestamp (year, month, day, hour, minute)
            // followed by -archived.
            if (string.IsNullOrEmpty(file))
            {
                file = DateTime.Now.ToString("yyyyMMddHHmm") + "-archived";
            }

            RepositorySpec repSpec;
            List<ArchiveEntry> entries = GetArchiveEntries(
                cla, unityOrgResolver, out repSpec);
            // This is checked after GetArchiveEntries has consumed the arguments. When none were
            // read, usage is shown, so an empty list never reaches entries[0] below.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // GetArchiveEntries makes every entry share one repository, so the first entry's RepId
            // serves for the whole batch.
            string serverUrl = repSpec.Server;
            RepId repId = entries[0].RevInfo.RepId;
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(serverUrl);

            // The same archive id goes to the downloader and later to ArchiveData.
            Guid archiveid = Guid.NewGuid();

            ArchiveFileDownloader downloader = ArchiveFileDownloader.Build(
                archiveid, Path.Combine(targetPath, file),
                serverUrl, repId, itemHandler);

            // bytes totals the revisions' recorded sizes; the downloader's own byte count is
            // reported beside it as the Comp. figure.
            long bytes = 0;
            foreach (ArchiveEntry entry in entries)
            {
                bytes += entry.RevInfo.Size;
                downloader.Download(new DownloadFileInfo(
                    serverUrl, repId,
                    entry.RevInfo.Id,
                    entry.RevInfo.Size,
                    entry.RevInfo.Hash, entry.RevInfo.Type,
                    false, entry.Spec, false));
            }

            downloader.DownloadAll();

            List<DownloadedSegment> dSegments = downloader.GetDownloadedSegments();

            ArchiveSegment[] segments = new ArchiveSegment[dSegments.Count];

            int i = 0;
            // Segments are copied in the downloader's order, keeping revision id, segment number
            // and last-segment flag.
            foreach (DownloadedSegment s in dSegments)
            {
                ArchiveSegment aSegment = new ArchiveSegment();
                aSegment.RevId = s.RevId;
                aSegment.Segment = s.Segment;
                aSegment.bLast = s.Last;

                segments[i++] = aSegment;
            }

            itemHandler.ArchiveData(repId, segments, archiveid, description, file);

            notifier.NotifyMessage(string.Format("Total {0:f3} Mb. Comp. {1:f3} Mb",
                GetMegaBytes.FromBytes(bytes),
                GetMegaBytes.FromBytes(downloader.GetTotalBytesDownloaded())));

            return 0;
        }

        /// <summary>
        /// Collects entries as Archive does, then has CheckDataIsArchived confirm and store each
        /// revision's external data info. A revision whose data is not archived throws there,
        /// before anything is written. Returns UnarchiveData's code.
        /// </summary>
        int Unarchive(ICmdNotifier notifier,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            RepositorySpec repSpec = null;
            List<ArchiveEntry> entries = GetArchiveEntries(
                cla, unityOrgResolver, out repSpec);

            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            CheckDataIsArchived(repSpec, entries);
            return UnarchiveData(repSpec, entries);
        }

        /// <summary>
        /// Consumes every remaining argument as a revision spec and returns one entry per argument,
        /// in argument order. repSpec comes from the first spec, and each later spec must equal it.
        /// An unknown spec throws DOES_NOT_EXIST, and directories and checked-out revisions also
        /// throw. With no arguments the list is empty and repSpec stays null.
        /// </summary>
        static List<ArchiveEntry> GetArchiveEntries(
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver,
            out RepositorySpec repSpec)
        {
            List<ArchiveEntry> res = new List<ArchiveEntry>();

            SpecGenerator specGenerator = new SpecGenerator();
            SpecResolver specResolver = new SpecResolver();

            repSpec = null;

            string strSpec;

            while ((strSpec = cla.ReadArgument()) != null)
            {
                BaseRevSpec baseSpec = specGenerator.GenRevSpec(
                    false, strSpec, unityOrgResolver);
                if (baseSpec == null)
                {
                    specGenerator.ExceptIncorrectSpec(strSpec);
                }

                ObjectInfo oInfo = specResolver.GetObjectInfoFromSpec(baseSpec);

                if (oInfo == null)
                {
                    throw new CmException("DOES_NOT_EXIST", strSpec);
                }

                if (repSpec == null)
                {
                    repSpec = baseSpec.repSpec;
                }
                else
                {
                    if (!baseSpec.repSpec.Equals(repSpec))
                    {
                        throw new CmClientException("CANT_ARCHIVE_FROM_DIFFERENT_REPOSITORIES");
                    }
                }

                RevisionInfo revInfo = oInfo as RevisionInfo;

                if (revInfo.Type == EnumRevisionType.enDirectory)
                {
                    throw new CmClientException("CANT_ARCHIVE_DIRECTORY", strSpec);
                }

                if (revInfo.CheckedOut)
                {
                    throw new CmClientException("CANT_ARCHIVE_CHECKEDOUTREV", strSpec);
                }

                ArchiveEntry entry = new ArchiveEntry();
                entry.Spec = strSpec;
                entry.RevInfo = revInfo;
                res.Add(entry);
            }

            return res;
        }

        /// <summary>
        /// Reads the first data segment of every revision: archived data holds the external data
        /// info that UnarchiveData reads back, so it is kept on its entry; a revision whose data
        /// is not archived throws.
        /// </summary>
        static void CheckDataIsArchived(RepositorySpec repSpec, List<ArchiveEntry> entries)
        {
            // Uses the dedicated server for the repository's server, the same one UnarchiveData
            // later writes to.
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(
                CmConnection.Get().GetDedicatedServer(repSpec.Server));

            long[] revIds = GetRevIds(entries);

            DataPacket packet = itemHandler.GetObjectsData(entries[0].RevInfo.RepId, revIds,
                new EnumDataType[revIds.Length], new ulong[revIds.Length]);

            PacketFileReader reader = packet.GetReader();

            // Each record in the packet is matched back to its entry by revision id; a record with
            // no matching entry is skipped.
            while (!reader.Eof())
            {
                PacketFileReader.FileData data = reader.ReadFileData();
                ArchiveEntry entry = GetEntry(entries, data.objId);

                if (entry == null)
                    continue;

                if (!data.IsArchivedData())
                    throw new CmClientException("CANT_UNARCHIVE_NOT_ARCHIVED_REVISION", entry.Spec);

                entry.ExternalData = ExternalDataInfo.FromByteArray(data.Data);
            }
        }

        /// <summary>
        /// Linear search that returns the first entry with this revision id, or null.
        /// </summary>
        static ArchiveEntry GetEntry(IList entries, long revId)
        {
            foreach (ArchiveEntry entry in entries)
                if (entry.RevInfo.Id == revId)
                    return entry;
            return null;
        }

        /// <summary>
        /// Tells the server to unarchive all the ids, then streams each entry's archived data back
        /// segment by segment with SetObjectData, all in one server transaction. The commit happens
        /// only after every segment of every entry has been sent. Any exception rolls back, shows
        /// the localized block-retrieval error and returns 1.
        /// </summary>
        int UnarchiveData(RepositorySpec repSpec, List<ArchiveEntry> entries)
        {
            string destinationServer = CmConnection.Get().GetDedicatedServer(
                repSpec.Server);

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(destinationServer);

            // One FileData with a 5,242,880-byte buffer is reused for every read. It is passed by
            // ref, so ReadExternalData can set the fields the loop reads, such as bLastSegment and
            // compression; its return value is the count of valid bytes.
            PacketFileReader.FileData file = new PacketFileReader.FileData();
            file.Data = new byte[5242880];

            ITransactionManager trMgr = TransactionManager.Get();

            long totalBytes = 0;
            long compBytes  = 0;

            ExternalData.RequestExternalDataPath request = new ExternalData.RequestExternalDataPath();

            // The transaction is opened before the try, so the catch only rolls back one that
            // exists.
            trMgr.CreateServerTransaction();

            try
            {
                RepId repId = entries[0].RevInfo.RepId;

                itemHandler.UnarchiveData(repId, GetRevIds(entries));

                foreach (ArchiveEntry entry in entries)
                {
                    // Segment numbering restarts at 0 for each revision and rises by one per read
                    // until a read reports the last segment.
                    file.segment = 0;

                    totalBytes += entry.RevInfo.Size;

                    do
                    {
                        int size = ExternalData.ReadExternalData(
                            entry.ExternalData, ref file, entry.Spec, request);

                        ObjectDataInfo data = new ObjectDataInfo();
                        data.bBinary = entry.RevInfo.Type == EnumRevisionType.enBinaryFile;
                        data.bLastSegment = file.bLastSegment;
                        data.CompressionType = (EnumCompressionType)file.compression;
                        data.DataType = EnumDataType.enData;
                        data.Data = new byte[size];

                        // Only the valid bytes are copied, so each array sent is exactly one
                        // segment long.
                        Buffer.BlockCopy(file.Data, 0, data.Data, 0, size);

                        itemHandler.SetObjectData(entry.RevInfo.RepId,
                            entry.RevInfo.Id,
                            data, file.segment);

                        compBytes += size;

                        file.segment++;
                    }
                    while (file.bLastSegment == false);
                }

                trMgr.CommitServerTransaction(destinationServer);

                NotifyMessage(string.Format("Total {0:f3} Mb. Comp. {1:f3} Mb",
                     GetMegaBytes.FromBytes(totalBytes), GetMegaBytes.FromBytes(compBytes)));
                return 0;
            }
            catch(Exception ex)
            {
                trMgr.RollbackServerTransaction(destinationServer);

                NotifyError(string.Format(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ErrorWhileRetrievingBlock),
                    ex.Message));

                return 1;
            }
        }

        static long[] GetRevIds(IList entries)
        {
            long[] revIds = new long[entries.Count];

            int i = 0;
            foreach (ArchiveEntry entry in entries)
                revIds[i++] = entry.RevInfo.Id;

            return revIds;
        }

        /// <summary>
        /// Spec keeps the argument text for error messages and data requests. ExternalData stays
        /// null until CheckDataIsArchived fills it.
        /// </summary>
        private class ArchiveEntry
        {
            internal string Spec = string.Empty;
            internal RevisionInfo RevInfo = null;
            internal ExternalDataInfo ExternalData = null;
        }
    }
}
