/*
 * Shared string and character tokens: the repository path root and separator, the link-type names
 * for merges, cherry-picks, intervals and their subtractive variants, and a marker for deleted
 * repositories.
 */
namespace Codice.CM.Common
{
    /// <summary>
    /// Describes a common token used in code
    /// </summary>
    public static class InternalNames
    {
        public const string RootDir = "/";
        /// <summary>
        /// Char and string forms of the same separator; RootDir holds the same single slash, so
        /// changing one without the others would make them disagree.
        /// </summary>
        public const char CMSeparator = '/';
        public const string CMSeparatorStr = "/";

        public const string MergeLink = "merge";
        public const string CherryPickLink = "cherrypick";
        public const string IntervalCherryPickLink = "intervalcherrypick";
        public const string CherryPickSubtractiveLink = "cherrypicksubtractive";
        public const string IntervalCherryPickSubtractiveLink = "intervalcherrypicksubtractive";
        public const string IntervalLink = "interval";
        public const string DeletedRepositoryMark = "__DELETED__";
    }
}
