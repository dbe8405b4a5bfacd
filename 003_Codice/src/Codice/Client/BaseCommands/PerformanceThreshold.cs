/*
 * Classifies a workspace status result by the first performance limit it exceeds. It returns Ok
 * when warnings are turned off in the client configuration, when the result is null, or when no
 * limit is exceeded. The checks run in a fixed order, so at most one warning is reported.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class PerformanceThreshold
    {
        public enum StatusThreshold
        {
            Ok,
            TooManyPrivateFiles,
            TooMuchTimeFindingMoved,
            TooMuchTimeFindingChanged
        }

        public static StatusThreshold GetPerformanceThresholdForStatus(WorkspaceStatusResult statusResult)
        {
            if (!Codice.Client.Common.ClientConfig.Get().ShowPerformanceWarnings())
                return StatusThreshold.Ok;

            if (statusResult == null)
                return StatusThreshold.Ok;

            // The limits are strict: 1000 private changes pass, while 1001 report
            // TooManyPrivateFiles even if the timings are also over their limit.
            if (GetPrivateFiles(statusResult.Changes) > STATUS_PRIVATES_THRESHOLD)
                return StatusThreshold.TooManyPrivateFiles;

            // Moved-detection time is checked before total time, and both are compared with the
            // same limit of 3000, in whatever units ExecutionTimes uses.
            if (statusResult.ExecutionTimes.ProcessingMoved > STATUS_TIME_THRESHOLD)
                return StatusThreshold.TooMuchTimeFindingMoved;

            if (statusResult.ExecutionTimes.Total > STATUS_TIME_THRESHOLD)
                return StatusThreshold.TooMuchTimeFindingChanged;

            return StatusThreshold.Ok;
        }

        static int GetPrivateFiles(IList<ChangeInfo> changed)
        {
            if (changed == null || changed.Count == 0)
                return 0;

            int result = 0;

            foreach (ChangeInfo chg in changed)
            {
                if (ChangeTypesOperator.ContainsAny(chg.ChangeTypes, ChangeTypes.Private))
                {
                    result += 1;
                }
            }

            return result;
        }

        const int STATUS_TIME_THRESHOLD = 3000;
        const int STATUS_PRIVATES_THRESHOLD = 1000;
    }
}
