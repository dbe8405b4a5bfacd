/*
 * Interprets replication status for progress display. It tells whether a run has ended and which
 * of three stages a status code falls in. It also tells when detailed byte progress can be read.
 * The byte getters reuse ReplicatedDataInfo counter fields. For data, CreatedACLs is returned as
 * bytes written and CreatedAttributeReals as the total. For fetch, Progress is returned as bytes
 * written and CreatedACLs as the total. Each getter asserts its precondition before reading: a
 * non-null info, or the matching availability check.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.Client.Common
{
  public static class ReplicationProgress
  {
    public static bool IsFinished(EnumReplicationStatus statusEnum)
    {
      return
        statusEnum == EnumReplicationStatus.OperationFinished ||
        statusEnum == EnumReplicationStatus.OperationAbandoned ||
        statusEnum == EnumReplicationStatus.Error;
    }

    public static int GetStageIndex(EnumReplicationStatus status)
    {
      int statusCode = (int)status;

      // Codes below 20 are fetching, 20 to 37 are pushing, and 38 to 51 are data. Any code from 52
      // up gives -1.
      if (statusCode < 20)
        return FETCHING_STAGE;

      if (statusCode < 38)
        return PUSHING_STAGE;

      if (statusCode < 52)
        return DATA_STAGE;

      return -1;
    }

    public static bool DetailedDataProgressAvailable(
        ReplicationStatus status)
    {
      if (status.Info == null)
        return false;

      // True only for one exact shape: CreatedACLs and CreatedAttributeReals are positive, every
      // other counter is zero, and CreatedBranches is null or empty.
      return
        status.Info.CreatedACLs > 0 &&
        status.Info.CreatedAttributeReals > 0 &&
        status.Info.CreatedAttributes == 0 &&
        (status.Info.CreatedBranches == null ||
        status.Info.CreatedBranches.Count == 0) &&
        status.Info.CreatedChangesets == 0 &&
        status.Info.CreatedItems == 0 &&
        status.Info.CreatedLabelReals == 0 &&
        status.Info.CreatedLabels == 0 &&
        status.Info.CreatedLinkReals == 0 &&
        status.Info.CreatedLinks == 0 &&
        status.Info.CreatedMoveReals == 0 &&
        status.Info.CreatedReviewComments == 0 &&
        status.Info.CreatedReviews == 0 &&
        status.Info.CreatedRevisionMerges == 0 &&
        status.Info.CreatedRevs == 0;
    }

    public static long GetDataBytesWritten(
        ReplicatedDataInfo replicatedDataInfo)
    {
      CmAssert.AssertIsNotNull(replicatedDataInfo);

      return replicatedDataInfo.CreatedACLs;
    }

    public static long GetDataBytesTotal(
        ReplicatedDataInfo replicatedDataInfo)
    {
      CmAssert.AssertIsNotNull(replicatedDataInfo);

      return replicatedDataInfo.CreatedAttributeReals;
    }

    public static bool DetailedFetchProgressAvailable(
        ReplicationStatus status)
    {
      if (status.Info == null)
        return false;

      // Detection rests solely on CreatedAttributeReals being exactly 101.
      return status.Info.CreatedAttributeReals == 101;
    }

    public static long GetFetchBytesWritten(ReplicationStatus status)
    {
      CmAssert.AssertTrue(DetailedFetchProgressAvailable(status));

      return status.Progress;
    }

    public static long GetFetchBytesTotal(ReplicationStatus status)
    {
      CmAssert.AssertTrue(DetailedFetchProgressAvailable(status));

      return status.Info.CreatedACLs;
    }

    public static double CalculateProgress(
        EnumReplicationStatus current,
        EnumReplicationStatus start,
        EnumReplicationStatus end)
    {
      // Returns the fraction of the enum distance covered: start 10, end 20 and current 15 give
      // 0.5. Equal start and end give NaN or infinity in double arithmetic rather than an
      // exception.
      return (double)(current - start) / (double)(end - start);
    }

    public const int FETCHING_STAGE = 0;
    public const int PUSHING_STAGE = 1;
    public const int DATA_STAGE = 2;
  }
}
