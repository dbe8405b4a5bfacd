using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// Removes from the server the file contents uploaded for a check-in that created no
    /// changeset, as nothing would ever reference them.
    /// </summary>
    public static class UploadedDataCleaner
    {
        public class DataInfo
        {
            public readonly long RevisionId;
            public readonly long Size;

            public DataInfo(long revisionId, long size)
            {
                RevisionId = revisionId;
                Size = size;
            }
        }

        /// <summary>
        /// The files of the mount that got a new id for their content. The walk stops at the
        /// xlinked nodes, whose content belongs to another repository.
        /// </summary>
        public static List<DataInfo> GetUploadedFilesData(TreeChangedNode mountRoot)
        {
            List<DataInfo> result = new List<DataInfo>();

            if (mountRoot == null)
                return result;

            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(mountRoot);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();

                CheckinItemData ciData = node.CheckinData;
                if (ciData != null && ciData.NewId > 0 && !node.IsDirectory())
                    result.Add(new DataInfo(ciData.NewId, ciData.Size));

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                {
                    if (child.Xlinked)
                        continue;

                    nodes.Enqueue(child);
                }
            }

            return result;
        }

        /// <summary>
        /// An empty file sends no content, so there is nothing to remove for it.
        /// </summary>
        public static void RemoveUploadedFiles(RepositoryInfo repInfo, List<DataInfo> dataInfo)
        {
            List<long> revIds = new List<long>();

            foreach (DataInfo data in dataInfo)
            {
                if (data.Size <= 0)
                    continue;

                revIds.Add(data.RevisionId);
            }

            if (revIds.Count == 0)
                return;

            mLog.DebugFormat("Removing the data of {0} uploaded files", revIds.Count);

            CmConnection.Get().GetItemHandler(repInfo.Server).RemoveFilesData(
                repInfo.Id, revIds.ToArray());
        }

        static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }
}
