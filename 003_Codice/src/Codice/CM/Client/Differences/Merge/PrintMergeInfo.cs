/*
 * Writes a one-line summary of a merge to a file. It does nothing for a null or empty path, and it
 * logs rather than throws if the write fails.
 */
using System;

using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Client.Differences.Merge
{
    public static class PrintMergeInfo
    {
        public static void ToFile(string outputFile, MergeInfo mergeInfo)
        {
            if (string.IsNullOrEmpty(outputFile))
                return;

            // With no conflict set, the merge counts as automatic with zero conflicts. With 3
            // conflicts of which 1 is manual, the file reads
            // tool=xmerge:isAutomatic=False:conflictCount=3:manualConflictCount=1.
            string isAutomatic = string.Format("isAutomatic={0}",
                mergeInfo.Conflicts == null || mergeInfo.Conflicts.NumNotAutomaticConflicts == 0);
            string conflictCount = string.Format("conflictCount={0}",
                mergeInfo.Conflicts == null ? 0 : mergeInfo.Conflicts.Conflicts.Count);
            string manualConflictCount = string.Format("manualConflictCount={0}",
                mergeInfo.Conflicts == null ? 0 : mergeInfo.Conflicts.NumNotAutomaticConflicts);

            try
            {
                System.IO.File.WriteAllText(outputFile,
                    string.Format("tool=xmerge:{0}:{1}:{2}",
                        isAutomatic, conflictCount, manualConflictCount));
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to write merge info to file '{0}': {1}", outputFile, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PrintMergeInfo");
    }
}
