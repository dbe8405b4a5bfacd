/*
 * Applies local changes on the given paths and turns the result into a success flag. skippedLocks
 * and ignoredErrors are always set from the result. If any change depends on changes outside the
 * request, the dependencies are printed and false is returned without the follow-up step.
 * Otherwise AddNotIncludedPaths is given the applied and requested paths, and true is returned.
 */
using System.Collections.Generic;

using Codice.Client.Commands;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class ApplyChanges
    {
        public static bool Apply(
            WorkspaceInfo wkInfo,
            List<string> paths,
            ApplyLocalChangesOptions options,
            ICmdNotifier notifier,
            out List<string> skippedLocks,
            out List<ItemError> ignoredErrors)
        {
            ApplyLocalChangesCmdImpl applyLocalChangesCmdImpl =
                new ApplyLocalChangesCmdImpl(wkInfo, notifier);

            ApplyLocalChangesResult result = applyLocalChangesCmdImpl.ApplyLocalChanges(
                paths,
                options);

            skippedLocks = result.SkippedLocks;
            ignoredErrors = result.IgnoredErrors;

            // A null dependency list and an empty one are treated the same, as nothing blocking
            // the operation.
            if (result.Dependencies != null && result.Dependencies.Count > 0)
            {
                ApplyChangesPrinter printer = new ApplyChangesPrinter(wkInfo, notifier);
                printer.PrintDependencies(result.Dependencies, options.Operation);
                return false;
            }
            
            // Reached only when no dependency blocked the operation.
            applyLocalChangesCmdImpl.AddNotIncludedPaths(result.AppliedPaths, paths);
            return true;
        }
    }
}
