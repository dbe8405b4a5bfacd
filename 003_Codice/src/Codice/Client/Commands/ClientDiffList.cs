/*
 * Helper that reports whether any diff in a list has related merges.
 */
using System.Collections.Generic;

namespace Codice.Client.Commands
{
    public static class ClientDiffList
    {
        /// <summary>
        /// Stops at the first match; an empty list gives false.
        /// </summary>
        public static bool HasMerges(List<ClientDiff> diffs)
        {
            foreach (ClientDiff diff in diffs)
            {
                if (diff.HasRelatedMerges())
                    return true;
            }

            return false;
        }
    }
}
