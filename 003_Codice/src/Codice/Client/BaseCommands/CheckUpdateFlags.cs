/*
 * Answers yes/no questions about an UpdateFlags value, one static test per option, so callers can
 * branch on combined flags without repeating the masking. Each test ANDs the flags with one option
 * and compares the result to that option, so an option counts as set only when all of its bits are
 * present.
 */
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public static class CheckUpdateFlags
    {
        public static bool GenUpdateReport(UpdateFlags flags)
        {
            return (flags & UpdateFlags.GenUpdateReport) == UpdateFlags.GenUpdateReport;
        }

        public static bool IsFastUpdate(UpdateFlags flags)
        {
            return (flags & UpdateFlags.Fast) == UpdateFlags.Fast;
        }

        public static bool IsMachineReadable(UpdateFlags flags)
        {
            return (flags & UpdateFlags.MachineReadable) == UpdateFlags.MachineReadable;
        }

        public static bool IsSilent(UpdateFlags flags)
        {
            return (flags & UpdateFlags.Silent) == UpdateFlags.Silent;
        }

        /// <summary>
        /// The test is inverted: it is true unless AllWorkspacesInside is fully set, so flags
        /// holding only Fast give true.
        /// </summary>
        public static bool IsSingleWorkspaceUpdate(UpdateFlags flags)
        {
            return (flags & UpdateFlags.AllWorkspacesInside) != UpdateFlags.AllWorkspacesInside;
        }

        public static bool IsVerbose(UpdateFlags flags)
        {
            return (flags & UpdateFlags.Verbose) == UpdateFlags.Verbose;
        }

        public static bool NeedUpdateCloaked(UpdateFlags flags)
        {
            return (flags & UpdateFlags.UpdateCloaked) == UpdateFlags.UpdateCloaked;
        }

        public static bool ShowStats(UpdateFlags flags)
        {
            return (flags & UpdateFlags.ShowStats) == UpdateFlags.ShowStats;
        }
    }
}
