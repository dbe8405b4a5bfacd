/*
 * Turns a code review diff view entry into a DiffInfo with left and right members for the diff
 * viewer. An entry with both sides gets both members. A single-contributor entry gets only the
 * right member when its type is OnlyRight, and only the left member otherwise. Each member carries
 * a readable symbolic name from HumanReadableRevSpecGenerator, plus revision, repository and
 * workspace data.
 */
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewConverter
    {
        readonly HumanReadableRevSpecGenerator mRevSpecProvider;
        readonly WorkspaceInfo mWkInfo;

        public DiffViewConverter(WorkspaceInfo wkInfo, BranchResolver brResolver)
        {
            mRevSpecProvider = new HumanReadableRevSpecGenerator(wkInfo, brResolver);
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// Xlink-changed entries are rejected with ArgumentException before any member is built.
        /// </summary>
        internal DiffInfo Convert(DiffViewEntry entry, string extension)
        {
            if (entry.IsXlinkChangedEntry())
                throw new System.ArgumentException("Cannot show diffs of an xlink entry.");

            if (!entry.IsSingleContributor())
                return BuildDiffInfo(entry, extension);

            if (entry.Type == EnumCodeReviewEntryType.OnlyRight)
                return BuildAddedDiffInfo(entry, extension);

            return BuildDeletedDiffInfo(entry, extension);
        }

        DiffInfo BuildDiffInfo(DiffViewEntry entry, string extension)
        {
            DiffInfo result = new DiffInfo();

            result.Left = BuildDiffMember(entry.Left, entry.Path, extension);
            result.Right = BuildDiffMember(entry.Right, entry.Path, extension);
            return result;
        }

        DiffInfo BuildAddedDiffInfo(DiffViewEntry entry, string extension)
        {
            DiffInfo result = new DiffInfo();
            result.Right = BuildDiffMember(entry.Right, entry.Path, extension);

            return result;
        }

        DiffInfo BuildDeletedDiffInfo(DiffViewEntry entry, string extension)
        {
            DiffInfo result = new DiffInfo();
            result.Left = BuildDiffMember(entry.Left, entry.Path, extension);
            return result;
        }

        /// <summary>
        /// The path is set only for local data, so non-local members leave it unset. Repository
        /// info is resolved from each member's own repository spec through a new SpecResolver.
        /// </summary>
        DiffMember BuildDiffMember(CodeReviewData codeReviewData, string path, string extension)
        {
            DiffMember result = new DiffMember();

            result.type = codeReviewData.DataType;
            result.symbolicName = mRevSpecProvider.GetSymbolicRevInfo(
                codeReviewData, path);
            result.bLocal = codeReviewData.bLocalData;
            if (result.bLocal)
                result.path = path;
            result.FsProtection = codeReviewData.FsProtection;
            result.fileExt = extension;
            result.revInfo = codeReviewData.Revision;
            result.wkInfo = mWkInfo;
            SpecResolver specResolver = new SpecResolver();
            result.repInfo = specResolver.GetRepInfo(codeReviewData.RepositorySpec);
            return result;
        }
    }
}
