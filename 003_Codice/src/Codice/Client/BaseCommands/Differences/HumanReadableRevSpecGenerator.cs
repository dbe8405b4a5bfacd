/*
 * Builds readable labels for the revisions on each side of a code review diff. The workspace path
 * is first turned into a server path. A revision with a negative changeset is treated as a shelve
 * and labelled path#spec followed by the owner. Other revisions are labelled path#spec@br:branch
 * followed by the owner, falling back to path#spec and owner when no branch name resolves, or to
 * the bare path when there is no revision or its branch id is -1. Local or editable data get a
 * localized suffix appended.
 */
using System.Runtime.CompilerServices;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class HumanReadableRevSpecGenerator
    {
        public HumanReadableRevSpecGenerator(WorkspaceInfo wkInfo, BranchResolver brResolver)
        {
            mRevisionSpecResolver = new RevisionSpecResolver();
            mRevisionBranchResolver = new CodeReviewRevisionBranchResolver(brResolver);
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// Example: path P, spec S, branch B and owner O give "P#S@br:B O", and for local data the
        /// localized workspace label is then added after a space. Local is checked before editable,
        /// so at most one suffix is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSymbolicRevInfo(
            CodeReviewData entryData,
            string path)
        {
            string symbolicName = string.Empty;
            string serverPath = GetServerPath(path);

            if (IsShelveEntryData(entryData))
            {
                symbolicName = GetSymbolicShelveRevisionSpecWithOwner(entryData, serverPath);
            } else
            {
                symbolicName = GetSymbolicRevisionSpecWithOwner(entryData, serverPath);
            }

            if (entryData.bLocalData)
            {
                symbolicName = string.Format(SPEC_WITH_OWNER, symbolicName, BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.KeyWorkspaceRevision));
                return symbolicName;
            }

            if (entryData.bEditable)
            {
                symbolicName = string.Format(SPEC_WITH_OWNER, symbolicName, BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.KeyEditable));
                return symbolicName;
            }

            return symbolicName;
        }

        /// <summary>
        /// Without a workspace the path is used as given. Otherwise it is resolved against the
        /// workspace client path.
        /// </summary>
        string GetServerPath(string path)
        {
            if (mWkInfo == null)
                return path;

            return BaseServices.GetItemServerPath(mWkInfo.ClientPath, path);
        }

        public string GetRevisionSpec(CodeReviewData entryData)
        {
            if (entryData == null)
                return string.Empty;

            return mRevisionSpecResolver.GetRevisionSpec(entryData.Revision);
        }

        public string GetBranchName(CodeReviewData entryData)
        {
            if (entryData == null)
                return string.Empty;

            return mRevisionBranchResolver.GetBranchNameForRevision(entryData.RepositorySpec, entryData.Revision);
        }

        string GetSymbolicShelveRevisionSpecWithOwner(
            CodeReviewData entryData,
            string path)
        {
            return string.Format(
                SHELVE_SPEC_WITH_OWNER,
                GetRevSpecWithPath(path, GetRevisionSpec(entryData)),
                entryData.Owner);
        }

        /// <summary>
        /// A negative changeset marks a shelve revision here. Null data, or data with a null
        /// revision, is never a shelve.
        /// </summary>
        bool IsShelveEntryData(CodeReviewData entryData)
        {
            if (entryData == null)
                return false;

            if (entryData.Revision == null)
                return false;

            return entryData.Revision.Changeset < 0;
        }

        /// <summary>
        /// A missing revision or a branch id of -1 gives the plain path with no spec and no owner.
        /// </summary>
        string GetSymbolicRevisionSpecWithOwner(
            CodeReviewData entryData,
            string path)
        {
            if (entryData.Revision == null || entryData.Revision.BranchId == -1)
                return path;

            string branchName = GetBranchName(entryData);

            string revSpecWithPath = GetRevSpecWithPath(path,
                GetRevisionSpec(entryData));

            if (string.IsNullOrEmpty(branchName))
                return string.Format(SPEC_WITH_OWNER,
                    revSpecWithPath, entryData.Owner);

            return string.Format(SPEC_WITH_BRANCH_AND_OWNER,
                revSpecWithPath, branchName, entryData.Owner);
        }

        public string GetLeftRevSpecWithPath(DiffViewEntry entry)
        {
            return GetRevSpecWithPath(entry.Path, entry.Left.RevSpec);
        }

        public string GetRightRevSpecWithPath(DiffViewEntry entry)
        {
            return GetRevSpecWithPath(entry.Path, entry.Right.RevSpec);
        }

        /// <summary>
        /// A null or empty spec returns the path alone. Otherwise the result is "path#spec".
        /// </summary>
        string GetRevSpecWithPath(string path, string revSpec)
        {
            if (revSpec == null || revSpec == string.Empty)
            {
                return path;
            }

            return string.Format(SPEC_WITH_PATH_FORMAT, path, revSpec);
        }

        /// <summary>
        /// SPEC_WITH_OWNER and SHELVE_SPEC_WITH_OWNER have the same format. SPEC_WITH_OWNER is also
        /// used to append the localized local or editable suffix.
        /// </summary>
        const string SPEC_WITH_PATH_FORMAT = "{0}#{1}";
        const string SPEC_WITH_BRANCH_AND_OWNER = "{0}@br:{1} {2}";
        const string SPEC_WITH_OWNER = "{0} {1}";
        const string SHELVE_SPEC_WITH_OWNER = "{0} {1}";
        RevisionSpecResolver mRevisionSpecResolver;
        CodeReviewRevisionBranchResolver mRevisionBranchResolver;
        WorkspaceInfo mWkInfo;
    }
}
