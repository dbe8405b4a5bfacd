/*
 * Outcome of LocalChangesApplier.ApplyLocalChanges: pending change paths, ignored item errors, and
 * checkout paths skipped in undo mode.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class LocalChangesApplierResult
    {
        public readonly List<string> SkippedLocks = new List<string>();
        public readonly List<ItemError> IgnoredErrors = new List<ItemError>();
        public readonly List<string> PendingChangesPaths = new List<string>();
    }
}
