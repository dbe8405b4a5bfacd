using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Merge.MergeTo.FileConflictsResolution
{
    /// <summary>
    /// How <code>MergeTo</code> must solve a file conflict, with the solution given for each conflict individually
    /// (path-specific).
    /// </summary>
    /// <remarks>
    /// The resolution is either:
    /// - by type: <see cref="ContributorToKeep"/> is the contributor whose version of the file must be kept as the
    /// result.
    /// - by content: <see cref="ResultFile"/> is the path to the file with the merged content to use as the result;
    /// when present, <see cref="ContributorToKeep"/> is ignored.
    /// </remarks>
    /// <seealso cref="ParseMergeToFileConflictResolutions"/>
    public class MergeToFileConflictResolution
    {
        // The server location of the conflicted file; it is compared ordinally, with no locale-sensitive
        // capitalization applied to it.
        public readonly string Path;
        /// <summary>
        /// Holds MergeContributors, which is ignored, whenever ResultFile is set.
        /// </summary>
        public readonly MergeContributorType ContributorToKeep;
        public readonly string ResultFile;

        /// <summary>
        /// The two factories below keep this rule: ResultFile is null exactly when the resolution
        /// is by type.
        /// </summary>
        public bool HasResultFile { get { return ResultFile != null; } }

        public static MergeToFileConflictResolution KeepContributor(string path, MergeContributorType contributorToKeep)
        {
            return new MergeToFileConflictResolution(path, contributorToKeep, null);
        }

        public static MergeToFileConflictResolution UseResultFile(string path, string resultFile)
        {
            // The contributor to keep doesn't affect the resolution when there is a result file; it's irrelevant here
            return new MergeToFileConflictResolution(path, MergeContributorType.MergeContributors, resultFile);
        }

        /// <summary>
        /// Private, so instances come only from KeepContributor or UseResultFile, and the by-type
        /// and by-content cases stay exclusive.
        /// </summary>
        MergeToFileConflictResolution(string path, MergeContributorType contributorToKeep, string resultFile)
        {
            Path = path;
            ContributorToKeep = contributorToKeep;
            ResultFile = resultFile;
        }
    }
}
