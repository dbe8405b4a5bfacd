/*
 * Maps a changed node's status to a short fixed code for machine-readable output.
 */
namespace Codice.CM.Common.Tree
{
    public static class NodeStatusMachineReadable
    {
        public static string GetReadableStatus(ChangedNode chNode)
        {
            switch (chNode.Status)
            {
                case TreeNodeStatus.Added:
                    return "AD";
                // Copied and Normal share the code "CH", so the code alone cannot tell them apart.
                case TreeNodeStatus.Copied:
                    return "CH";
                case TreeNodeStatus.Normal:
                    return "CH";
                case TreeNodeStatus.Deleted:
                    return "DE";
                // Both halves of a move map to "MV", and any status not listed gives "N/A".
                case TreeNodeStatus.MovedSrc:
                case TreeNodeStatus.MovedDst:
                    return "MV";
                default:
                    return "N/A";
            }
        }
    }
}
