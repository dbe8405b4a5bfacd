/*
 * Outcome of ApplyLocalChangesCmdImpl; early exits leave every list null, and a dependency stop
 * fills only Dependencies.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ApplyLocalChangesResult
    {
        public List<ChangeInfo> AppliedChanges;
        public List<string> AppliedPaths;
        public List<string> SkippedLocks;
        public List<ChangeDependencies> Dependencies;
        public List<ItemError> IgnoredErrors;
    }
}
