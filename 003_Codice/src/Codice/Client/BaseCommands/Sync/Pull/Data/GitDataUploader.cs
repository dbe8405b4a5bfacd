/*
 * Collects every new-data checkin entry from a changed tree, gives each a new repository id, and
 * uploads them together. GetNewData walks the tree breadth-first. UploadNewData requests as many
 * ids as there are entries, writes them into NewId in list order, then passes the list to
 * FileUploader, which fills in the hashes.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public static class GitDataUploader
    {
        internal static void UploadChangedData(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            TreeChangedNode chgTree,
            IPlasticOperations plasticOperations)
        {
            IList<GitPullerNewDataCheckinData> newData = GetNewData(chgTree);

            UploadNewData(
                repInfo, hashAlgorithmType, newData, plasticOperations);
        }

        static IList<GitPullerNewDataCheckinData> GetNewData(TreeChangedNode chgTree)
        {
            List<GitPullerNewDataCheckinData> newData = new List<GitPullerNewDataCheckinData>();

            // A null tree yields an empty list, which UploadNewData turns into a no-op.
            if (chgTree == null)
                return newData;

            Queue<TreeChangedNode> pendingNodes = new Queue<TreeChangedNode>();
            pendingNodes.Enqueue(chgTree);

            while (pendingNodes.Count > 0)
            {
                TreeChangedNode chgNode = pendingNodes.Dequeue();

                // A node whose checkin data is null or of another type is skipped, but its
                // children are still walked.
                GitPullerNewDataCheckinData data = chgNode.CheckinData as GitPullerNewDataCheckinData;

                if (data != null)
                    newData.Add(data);

                if (!chgNode.HasChildren)
                    continue;

                foreach (TreeChangedNode child in chgNode.Children)
                    pendingNodes.Enqueue(child);
            }

            return newData;
        }

        static void UploadNewData(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            IList<GitPullerNewDataCheckinData> newData,
            IPlasticOperations plasticOperations)
        {
            if (newData.Count == 0)
                return;

            // Each id is unboxed to long by index, so the returned list must hold at least
            // newData.Count boxed longs.
            IList repIds = plasticOperations.GetNewRepositoryIds(newData.Count);

            for (int i = 0; i < newData.Count; i++)
                newData[i].NewId = (long)repIds[i];

            FileUploader.UploadData(repInfo, hashAlgorithmType, newData);
        }

        public interface IPlasticOperations
        {
            List<long> GetNewRepositoryIds(int size);
        }
    }
}
