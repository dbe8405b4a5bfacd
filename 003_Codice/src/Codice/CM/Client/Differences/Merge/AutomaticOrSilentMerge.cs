
/*
 * Decides the outcome of a merge run. Merge information is always written to the tool's
 * MergeInfoOutput first. The result file is generated when automatic mode is on and no conflict
 * needs manual resolution; otherwise the return value is the tool's SilentMode flag.
 */
namespace Codice.CM.Client.Differences.Merge
{
    public static class AutomaticOrSilentMerge
    {
        public static bool Handle(
            MergeToolInfo toolInfo, MergeInfo mergeInfo)
        {
            PrintMergeInfo.ToFile(toolInfo.MergeInfoOutput, mergeInfo);

            if (IsAutomaticResult(toolInfo, mergeInfo))
            {
                AutomaticMergeResultGenerator.GenerateResultFile(
                    mergeInfo.BaseFile,
                    mergeInfo.SrcFile,
                    mergeInfo.DstFile,
                    mergeInfo.Conflicts,
                    toolInfo.ResultFile,
                    toolInfo.ResultEncoding);

                return true;
            }

            return toolInfo.SilentMode;
        }

        static bool IsAutomaticResult(
            MergeToolInfo info, MergeInfo mergeInfo)
        {
            if(!info.Automatic)
                return false;

            // A null conflict collection counts as fully automatic.
            return mergeInfo.Conflicts == null ||
                   mergeInfo.Conflicts.NumNotAutomaticConflicts == 0;
        }
    }
}
