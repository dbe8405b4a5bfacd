using System;
using System.Linq;
using System.Web;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class GetDiffPlasticLink
    {
        public static string From(
            RepositorySpec repSpec,
            RepObjectInfo srcObjectInfo,
            RepObjectInfo dstObjectInfo)
        {
            // A null source means a single-object diff of the destination, and otherwise both
            // objects form a range.
            string resource = (srcObjectInfo != null) ?
                GetTwoObjectsResource(srcObjectInfo, dstObjectInfo) :
                GetSingleObjectResource(dstObjectInfo);

            return BuildLink(GetServer.FromRepositorySpec(repSpec), repSpec.Name, resource);
        }

        public static string FromChangesetId(RepositorySpec repSpec, long createdChangesetId)
        {
            return BuildLink(
                GetServer.FromRepositorySpec(repSpec),
                repSpec.Name,
                GetChangesetResource(createdChangesetId));
        }

        public static string BuildLink(string server, string repoName, string resource)
        {
            return string.Format(
                "plastic://{0}/repos/{1}/{2}/diff",
                server,
                HttpUtility.UrlEncode(repoName),
                resource);
        }

        public static string GetChangesetResource(long changesetId)
        {
            // Negative ids mean shelvesets, so -3 gives "shelvesets/3", while 0 and positive ids
            // give "changesets/N".
            if (changesetId < 0)
                return string.Format("shelvesets/{0}", -changesetId);

            return string.Format("changesets/{0}", changesetId);
        }

        static string GetSingleObjectResource(RepObjectInfo repObjectInfo)
        {
            if (repObjectInfo is ChangesetInfo)
                return GetChangesetResource(((ChangesetInfo)repObjectInfo).ChangesetId);

            if (repObjectInfo is BranchInfo)
                return GetBranchResource((BranchInfo)repObjectInfo);

            if (repObjectInfo is MarkerInfo)
                return GeLabelResource((MarkerInfo)repObjectInfo);

            // Only changesets, branches and labels (MarkerInfo) get a resource, and anything else
            // gives an empty string.
            return string.Empty;
        }

        static string GetTwoObjectsResource(
            RepObjectInfo srcRepObjectInfo, RepObjectInfo dstRepObjectInfo)
        {
            // Only two changesets ("changesets/10..12") or two labels are supported, and mixed or
            // other pairs give an empty string.
            if ((srcRepObjectInfo is ChangesetInfo) && (dstRepObjectInfo is ChangesetInfo))
            {
                return string.Format("changesets/{0}..{1}",
                    ((ChangesetInfo)srcRepObjectInfo).ChangesetId,
                    ((ChangesetInfo)dstRepObjectInfo).ChangesetId);
            }

            if ((srcRepObjectInfo is MarkerInfo) && (dstRepObjectInfo is MarkerInfo))
            {
                return string.Format("labels/{0}..{1}",
                    HttpUtility.UrlEncode(((MarkerInfo)srcRepObjectInfo).Name),
                    HttpUtility.UrlEncode(((MarkerInfo)dstRepObjectInfo).Name));
            }

            return string.Empty;
        }

        static string GetBranchResource(BranchInfo branchInfo)
        {
            // Leading slashes are trimmed and empty segments dropped, then each segment is encoded
            // on its own so the "/" separators stay literal. For example, "/main/task 1" gives
            // "branches/main/task+1".
            string encodedBranch = string.Join("/", branchInfo.BranchName
                .TrimStart("/".ToCharArray()).Split(new string[] { "/" },
                    StringSplitOptions.RemoveEmptyEntries)
                .Select(part => HttpUtility.UrlEncode(part)).ToArray());

            return string.Format("branches/{0}", encodedBranch);
        }

        static string GeLabelResource(MarkerInfo labelInfo)
        {
            return string.Format("labels/{0}", HttpUtility.UrlEncode(labelInfo.Name));
        }
    }
}
