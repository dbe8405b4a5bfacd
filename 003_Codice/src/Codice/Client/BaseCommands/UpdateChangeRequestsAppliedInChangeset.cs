using System.Collections;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// The change requests of code reviews that a changeset applied show that changeset. When its
    /// comment is edited, each of them is recorded again as applied in it, so the reviews show the
    /// changeset as it now stands.
    /// </summary>
    public static class UpdateChangeRequestsAppliedInChangeset
    {
        public static void Update(RepositoryInfo repInfo, long changesetId, string newComment)
        {
            QueryResult result = new FindQueryCmdImpl().FindQuery(
                repInfo,
                string.Format(
                    "find changereviewcomment where appliedinchangeset = {0} on repository '{1}'",
                    changesetId, repInfo.GetRepSpec()),
                null);

            if (result.Result == null || result.Result.Length == 0)
                return;

            IReviewHandler reviewHandler = CmConnection.Get().GetReviewHandler(repInfo.Server);

            foreach (object obj in result.Result[0])
            {
                CodeReviewCommentInfo changeRequest = obj as CodeReviewCommentInfo;

                if (changeRequest == null || changeRequest.Type != CodeReviewCommentType.Change)
                    continue;

                mLog.DebugFormat("Change request {0} applied in cs:{1} now reads '{2}'",
                    changeRequest.Id, changesetId, newComment);

                reviewHandler.SetCodeReviewCommentAppliedInChangeset(
                    repInfo.Id, changeRequest.Id, changesetId);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("UpdateChangeRequestsAppliedInChangeset");
    }
}
