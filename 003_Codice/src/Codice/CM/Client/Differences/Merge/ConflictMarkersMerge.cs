/*
 * Runs a three-way text merge and writes a result in which unresolved conflicts appear between
 * diff3-style markers. Merge builds a MergeToolInfo for the three files with automatic mode, the
 * chosen comparison method and the chosen resolution type. MergeInfo computes the contributor
 * files and conflicts, and ConflictMarkersResultGenerator writes the output. The boolean returned
 * is the generator's: true when at least one conflict was written with markers.
 */
using System.Text;


namespace Codice.CM.Client.Differences.Merge
{
    public static class ConflictMarkersMerge
    {
        public static bool Merge(
            string basePath,
            string srcPath,
            string dstPath,
            string resultPath,
            ComparisonMethodTypes comparisonMethod,
            MergeResolutionType mergeResolutionType,
            ConflictMarkersLabels labels)
        {
            MergeToolInfo toolInfo =
                BuildTxtMergeToolInfo(
                    basePath,
                    srcPath,
                    dstPath,
                    resultPath,
                    comparisonMethod,
                    mergeResolutionType);

            MergeInfo mergeInfo = new MergeInfo(toolInfo);

            return ConflictMarkersResultGenerator.GenerateResultFile(
                mergeInfo.BaseFile,
                mergeInfo.SrcFile,
                mergeInfo.DstFile,
                mergeInfo.Conflicts,
                labels,
                NeedsToMarkAllConflicts(mergeInfo.Conflicts, mergeResolutionType),
                toolInfo.ResultFile,
                toolInfo.ResultEncoding);
        }

        /// <summary>
        /// Every conflict, automatic ones included, is marked only when at least one conflict is
        /// non-automatic and the resolution type is OnlyOne, OnlySrc or OnlyDst. With no
        /// non-automatic conflicts, or with any other resolution type, only non-automatic conflicts
        /// get markers.
        /// </summary>
        static bool NeedsToMarkAllConflicts(ConflictCollection conflicts, MergeResolutionType mergeResolutionType)
        {
            if(conflicts == null || conflicts.NumNotAutomaticConflicts == 0)
                return false;

            switch (mergeResolutionType)
            {
                case MergeResolutionType.OnlyOne:
                case MergeResolutionType.OnlySrc:
                case MergeResolutionType.OnlyDst:
                    return true;
            }

            return false;
        }

        static MergeToolInfo BuildTxtMergeToolInfo(
            string basePath,
            string srcPath,
            string dstPath,
            string resultPath,
            ComparisonMethodTypes
            comparisonMethod,
            MergeResolutionType mergeResolutionType)
        {
            MergeToolInfo mergeInfo = new MergeToolInfo();

            mergeInfo.Base = BuildTxtFileInfo(basePath);
            mergeInfo.Left = BuildTxtFileInfo(srcPath);
            mergeInfo.Right = BuildTxtFileInfo(dstPath);

            mergeInfo.Automatic = true;
            mergeInfo.ComparisonMethod = comparisonMethod;
            mergeInfo.MergeResolutionType = mergeResolutionType;
            mergeInfo.ResultFile = resultPath;

            // The three contributor encodings must be set before this call because the result
            // encoding is computed from them.
            mergeInfo.ResultEncoding = MergeEncodingCalculator.CalculateResultEncoding(
                mergeInfo.Base.Encoding, mergeInfo.Left.Encoding, mergeInfo.Right.Encoding);


            return mergeInfo;
        }

        static MergeFileInfo BuildTxtFileInfo(string path)
        {
            MergeFileInfo fileInfo = new MergeFileInfo();

            fileInfo.FileName = path;
            fileInfo.Encoding = MergeEncodingCalculator.GetContributorEncoding(path, null);

            return fileInfo;
        }
    }
}
