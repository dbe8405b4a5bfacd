/*
 * Mutable settings read by ApplyLocalChangesCmdImpl, whose apply methods overwrite TypesToApply
 * with its narrowed value, so a reused instance keeps that change.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ApplyLocalChangesOptions
    {
        public ChangeTypes TypesToApply;
        public Codice.Client.Commands.MovedMatchingOptions MatchingOptions;
        public bool bIncludeDependencies;
        /// <summary>
        /// Checked first when choosing the applier mode, ahead of both ignore flags.
        /// </summary>
        public bool bTmpChangesToUndo;
        public DependenciesOperation Operation;
        public bool bIgnoreFailedCOs;
        public bool bIgnoreFailedLocks;
        public bool bProcessSymlinks;
    }
}
