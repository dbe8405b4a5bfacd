/*
 * Holds the comparer that orders log changesets newest first, and a branch name resolver that can
 * be seeded with known names.
 */
using System;

using System.Collections.Generic;
using Codice.CM.Common;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Log
{
    internal class ChangesetsSorter : IComparer<ChangesetExtendedInfo>
    {
        public int Compare(ChangesetExtendedInfo csX, ChangesetExtendedInfo csY)
        {
            if (Object.ReferenceEquals(csX, csY))
                return 0;

            // Dates are compared in UTC and negated for descending order. Equal dates fall back to
            // the higher changeset id first, so ids 7 and 9 at the same time sort as 9, 7.
            int compareDates = DateTime.Compare(
                    csX.UtcTimeStamp, csY.UtcTimeStamp);

            if (compareDates != 0)
                return -compareDates;

            if (csX.ChangesetId == csY.ChangesetId)
                return 0;

            return csX.ChangesetId > csY.ChangesetId ? -1 : 1;
        }
    }

    internal class LogBranchResolver : BranchNameResolver
    {
        internal LogBranchResolver(RepositoryInfo repInfo) : base(repInfo)
        {
            // The format holds only the placeholder, so formatting with it yields the name
            // unchanged.
            mBrNameFormat = "{0}";
        }

        /// <summary>
        /// Keeps the first name given for an id; later calls with the same id are ignored.
        /// </summary>
        internal void AddBranch(long brId, string brName)
        {
            if (!mBrCache.ContainsKey(brId))
                mBrCache.Add(brId, brName);
        }
    }
}
