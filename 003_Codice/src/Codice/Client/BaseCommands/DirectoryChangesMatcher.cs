/*
 * Restricts the base matcher so that only directory changes count as candidates for a removed
 * directory.
 */
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal abstract class DirectoryChangesMatcher : ChangesMatcher
    {
        protected override bool IsFsValidCandidate(ChangeInfo removedDir, ChangeInfo candidate)
        {
            return candidate.IsDirectory;
        }
    }
}
