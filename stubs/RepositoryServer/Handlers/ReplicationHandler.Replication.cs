// STAND-IN: the replication calls of the stand-in repository server (stubs/RepositoryServer):
// package files (StartGetPackage/GetBigPackage hand out a branch's or the repository's package,
// StartImportPackage/SendBigPackage/ImportPackage/ReplicationSetObjectData/Finish take one in) and
// the direct replications between two servers, which run in the background while the client
// polls GetStatus: a fetch (pull) asks the source server for the package and the data, a push
// hands the package and the data to the destination server, both through the same calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace Stubs.RepositoryServer
{
    partial class ReplicationHandler
    {
        public Guid StartGetPackage(
            uint orgId, RepositoryInfo repInfo, Guid branch, ReplicationParameters replicationParams,
            int maxPackageVersionSupported, Guid trId, Credentials credentials, string clientMachine,
            short clientVersion)
        {
            lock (mStore)
            {
                // replicationParams and maxPackageVersionSupported are ignored in this stub: the
                // whole branch, or the whole repository when the branch is Guid.Empty, is written
                // in one package format and the job is marked FetchingFinished before the Guid is
                // returned. The real server takes these arguments into account.
                RepositoryData rep = mStore.GetRepository(repInfo.Id);
                ReplicationJob job = new ReplicationJob();
                job.Metadata = ReplicationPackage.Collect(rep, FindBranch(rep, branch))
                    .Write(rep.Info, mStore.ServerName);
                job.SetStatus(EnumReplicationStatus.FetchingFinished);
                return Add(job);
            }
        }

        // A one-byte read at 0 asks for the size; null past the end.
        public byte[] GetBigPackage(
            uint orgId, long offset, int size, Guid trId, SEID user, string clientMachine)
        {
            byte[] metadata = GetJob(trId).Metadata;
            if (offset == 0 && size == 1)
                return BitConverter.GetBytes((long)metadata.Length);
            if (offset >= metadata.Length)
                return null;

            byte[] result = new byte[Math.Min(size, metadata.Length - offset)];
            Array.Copy(metadata, offset, result, 0, result.Length);
            return result;
        }

        public Guid StartImportPackage(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                mStore.GetRepository(repId);
                ReplicationJob job = new ReplicationJob();
                job.RepId = repId;
                job.SetStatus(EnumReplicationStatus.OperationStartingPush);
                return Add(job);
            }
        }

        public void SendBigPackage(
            uint orgId, long offset, byte[] data, Guid trId, SEID user, string clientMachine)
        {
            ReplicationJob job = GetJob(trId);
            lock (job)
            {
                job.Received.Position = offset;
                job.Received.Write(data, 0, data.Length);
            }
        }

        // Adds the package's objects; their data follows with ReplicationSetObjectData.
        public void ImportPackage(
            uint orgId, RepId repId, EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable, long timespan, Guid trId, Credentials credentials,
            string clientMachine, short clientVersion)
        {
            ReplicationJob job = GetJob(trId);
            lock (mStore)
            {
                // translationMode and translationTable are ignored here, so user ids in the
                // package are stored unchanged. The real server maps them through the translation
                // table.
                job.Package = ReplicationPackage.Read(job.Received.ToArray());
                job.SetStatus(EnumReplicationStatus.PushingFinished,
                    job.Package.Import(mStore.GetRepository(repId)));
            }
        }

        public void ReplicationSetObjectData(
            uint orgId, RepId repId, DataPacket data, bool bCheckDataExists, Guid tr, SEID user,
            string clientMachine)
        {
            ReplicationJob job = GetJob(tr);
            lock (mStore)
                job.Package.AddData(mStore.GetRepository(repId), data);
        }

        public ReplicationStatus GetStatus(
            uint orgId, ReplicationStatus.RequestSource source, Guid trId, SEID user, string clientMachine)
        {
            return GetJob(trId).GetStatus();
        }

        public void Cancel(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                mStore.Replications.Remove(trId);
        }

        public void Finish(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                mStore.Replications.Remove(trId);
        }

        // The stand-in reaches other servers without ssl: there is no certificate to check.
        public void ContactServer(uint orgId, string server, Guid trId, SEID user, string clientMachine)
        {
        }

        public Guid StartFetch(
            uint orgId, RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo, RepId dstRepId,
            Credentials srcAuth, FetchOptions options, EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable, Guid trId, Credentials credentials,
            string clientMachine, short clientVersion)
        {
            mStore.CheckWritable();
            // options, translationMode and translationTable are ignored in this stub: the fetch
            // always copies the whole source branch, or the whole repository when srcBranchInfo is
            // null, and keeps user ids unchanged.
            ReplicationJob job = new ReplicationJob();
            lock (mStore)
                mStore.GetRepository(dstRepId);
            job.SetStatus(EnumReplicationStatus.OperationStartingFetch);

            RunInBackground(job, () =>
            {
                RemoteServer remote = new RemoteServer(srcRepInfo.Server, srcAuth);
                Guid remoteTr = remote.Replication.StartGetPackage(srcRepInfo,
                    srcBranchInfo == null ? Guid.Empty : srcBranchInfo.GUID, new ReplicationParameters(), 1);
                Wait(remote, remoteTr, EnumReplicationStatus.FetchingFinished);

                MemoryStream metadata = new MemoryStream();
                byte[] chunk;
                while ((chunk = remote.Replication.GetBigPackage(remoteTr, metadata.Length, 1 << 19)) != null)
                    metadata.Write(chunk, 0, chunk.Length);
                remote.Replication.Finish(remoteTr);

                ReplicationPackage package = ReplicationPackage.Read(metadata.ToArray());
                ReplicatedDataInfo info;
                lock (mStore)
                    info = package.Import(mStore.GetRepository(dstRepId));

                foreach (long revId in package.NewRevisions.Keys)
                {
                    ulong segment = 0;
                    DataPacket data;
                    do
                    {
                        data = remote.Items.GetObjectsData(srcRepInfo.Id, new long[] { revId },
                            new EnumDataType[] { EnumDataType.enData }, new ulong[] { segment++ });
                        lock (mStore)
                            package.AddData(mStore.GetRepository(dstRepId), data);
                    }
                    while (!data.GetReader().Eof() && !data.GetReader().BigPacketIsLast());
                }
                job.SetStatus(EnumReplicationStatus.DataWritten, info);
            });
            return Add(job);
        }

        public Guid StartPush(
            uint orgId, RepId srcRepId, BranchInfo srcBranchInfo, RepositoryInfo dstRepInfo,
            Credentials dstAuth, bool bFetchAcLs, bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable,
            Guid trId, Credentials credentials, string clientMachine, short clientVersion)
        {
            // bFetchAcLs and bCheckConflicts are ignored in this stub: the package is sent without
            // comparing branch heads with the destination. The real server, with bCheckConflicts
            // set, refuses a push whose changesets would need a merge there.
            ReplicationJob job = new ReplicationJob();
            ReplicationPackage package;
            byte[] metadata;
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(srcRepId);
                package = ReplicationPackage.Collect(
                    rep, srcBranchInfo == null ? null : FindBranch(rep, srcBranchInfo.GUID));
                metadata = package.Write(rep.Info, mStore.ServerName);
            }
            job.SetStatus(EnumReplicationStatus.OperationStartingPush);

            RunInBackground(job, () =>
            {
                RemoteServer remote = new RemoteServer(dstRepInfo.Server, dstAuth);
                Guid remoteTr = remote.Replication.StartImportPackage(dstRepInfo.Id);
                CmCallContext.Current.SetCurrentTransaction(remoteTr);
                for (int offset = 0; offset < metadata.Length; offset += 1 << 19)
                {
                    byte[] chunk = new byte[Math.Min(1 << 19, metadata.Length - offset)];
                    Array.Copy(metadata, offset, chunk, 0, chunk.Length);
                    remote.Replication.SendBigPackage(remoteTr, offset, chunk);
                }
                remote.Replication.ImportPackage(dstRepInfo.Id, translationMode, translationTable, 0);
                ReplicationStatus status = Wait(remote, remoteTr, EnumReplicationStatus.PushingFinished);

                foreach (RevisionInfo rev in package.Revisions)
                {
                    if (rev.Type == EnumRevisionType.enDirectory)
                        continue;
                    DataPacket data;
                    lock (mStore)
                        data = ReplicationPackage.GetData(mStore.GetRepository(srcRepId), rev.Id);
                    remote.Replication.ReplicationSetObjectData(remoteTr, dstRepInfo.Id, data, true);
                }
                remote.Replication.Finish(remoteTr);
                job.SetStatus(EnumReplicationStatus.DataWritten, status.Info);
            });
            return Add(job);
        }

        static BranchInfo FindBranch(RepositoryData rep, Guid branch)
        {
            if (branch == Guid.Empty)
                return null;
            BranchInfo result = rep.FindBranch(branch);
            if (result == null)
                throw new CmException("BR_NOT_FOUND", branch.ToString());
            return result;
        }

        static ReplicationStatus Wait(RemoteServer remote, Guid trId, EnumReplicationStatus final)
        {
            while (true)
            {
                ReplicationStatus status = remote.Replication.GetStatus(
                    trId, ReplicationStatus.RequestSource.Server);
                if (status.Status == EnumReplicationStatus.Error)
                    throw status.ErrorException;
                if (status.Status == final)
                    return status;
                Thread.Sleep(50);
            }
        }

        static void RunInBackground(ReplicationJob job, Action work)
        {
            Task.Run(() =>
            {
                CmCallContext.Current.SetNewEmptyCallContext(null);
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    job.SetError(e);
                }
            });
        }

        Guid Add(ReplicationJob job)
        {
            Guid result = Guid.NewGuid();
            lock (mStore)
                mStore.Replications[result] = job;
            return result;
        }

        ReplicationJob GetJob(Guid trId)
        {
            lock (mStore)
            {
                ReplicationJob job;
                if (!mStore.Replications.TryGetValue(trId, out job))
                    throw new CmException("REPLICATION_TRANSACTION_NOT_FOUND", trId.ToString());
                return job;
            }
        }
    }
}
