/*
 * Runs a three-way text merge of base, source and destination files with forced resolution. The
 * merged result is written only when every conflict could be resolved automatically. Merge builds
 * a MergeToolInfo that describes the three contributors, the comparison method and the result
 * file. It lets MergeInfo produce the contributor files and conflicts, then hands them to
 * AutomaticMergeResultGenerator.
 */
using System.Text;


namespace Codice.CM.Client.Differences.Merge
{
    public static class Automatic3WayMerge
    {
        public static bool Merge(
            string basePath,
            string srcPath,
            string dstPath,
            string resultPath,
            ComparisonMethodTypes comparisonMethod)
        {
            MergeToolInfo info =
                BuildTxtMergeToolInfo(
                    basePath,
                    srcPath,
                    dstPath,
                    resultPath,
                    comparisonMethod);

            MergeInfo mergeInfo = new MergeInfo(info);

            // A null conflict collection counts as no conflicts. Returning here leaves the result
            // file unwritten and avoids the exception the generator throws when non-automatic
            // conflicts are present.
            bool hasConflicts = mergeInfo.Conflicts != null && mergeInfo.Conflicts.NumNotAutomaticConflicts > 0;

            if (hasConflicts)
                return false;

            AutomaticMergeResultGenerator.GenerateResultFile(
                mergeInfo.BaseFile,
                mergeInfo.SrcFile,
                mergeInfo.DstFile,
                mergeInfo.Conflicts,
                info.ResultFile,
                info.ResultEncoding);

            return true;
        }

        static MergeToolInfo BuildTxtMergeToolInfo(
            string basePath,
            string srcPath,
            string dstPath,
            string resultPath,
            ComparisonMethodTypes comparisonMethod)
        {
            MergeToolInfo mergeInfo = new MergeToolInfo();

            mergeInfo.Base = BuildTxtFileInfo(basePath, null);
            mergeInfo.Left = BuildTxtFileInfo(srcPath, null);
            mergeInfo.Right = BuildTxtFileInfo(dstPath, null);

            mergeInfo.Automatic = true;
            mergeInfo.ComparisonMethod = comparisonMethod;
            mergeInfo.MergeResolutionType = MergeResolutionType.Forced;
            mergeInfo.ResultFile = resultPath;

            // The result encoding is derived from the three contributor encodings, so those must
            // be filled in before this call.
            mergeInfo.ResultEncoding = MergeEncodingCalculator.CalculateResultEncoding(
                mergeInfo.Base.Encoding, mergeInfo.Left.Encoding, mergeInfo.Right.Encoding);

            return mergeInfo;
        }

        static MergeFileInfo BuildTxtFileInfo(string path, Encoding defaultEncoding)
        {
            MergeFileInfo fileInfo = new MergeFileInfo();

            fileInfo.FileName = path;
            // All three calls in this file pass null as the default encoding.
            fileInfo.Encoding = MergeEncodingCalculator.GetContributorEncoding(
                path, defaultEncoding);

            return fileInfo;
        }
    }
}
