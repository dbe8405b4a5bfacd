/*
 * Looks up, by xlink GUID, the resolved writable xlink conflict of a merge result. The GUID map is
 * built lazily on the first query for a writable xlink. Afterwards the conflict array is dropped,
 * leaving the map as the only state.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Merge
{
    internal class WritableXlinkConflictsFinder
    {
       internal WritableXlinkConflictsFinder(MergeResult merges)
        {
            if (merges != null && merges.ResultConflicts != null)
                mWritableXlinkConflicts = merges.ResultConflicts.WritableXlinkConflicts;
        }

        internal bool TryGetWritableXlinkConflict(Xlink xlink,
            out ClientWritableXlinkConflict conflict)
        {
            conflict = null;
            // Non-writable xlinks return false before the map is ever built.
            if (!xlink.Writable)
                return false;

            if (mInvolvedXlinks == null)
                Initialize();

            return mInvolvedXlinks.TryGetValue(xlink.GUID, out conflict);
        }

        void Initialize()
        {
            mInvolvedXlinks = new Dictionary<Guid, ClientWritableXlinkConflict>();

            // A null merge result or one without conflicts yields an empty map, so every lookup
            // returns false.
            if (mWritableXlinkConflicts == null)
                return;

            // Only resolved conflicts are indexed, keyed by the source xlink GUID. Dictionary.Add
            // throws if two resolved conflicts share one GUID.
            foreach (ClientWritableXlinkConflict conflict in mWritableXlinkConflicts)
            {
                if (!conflict.IsResolved())
                    continue;

                mInvolvedXlinks.Add(conflict.Src.Xlink.GUID, conflict);
            }

            mWritableXlinkConflicts = null;
        }

        Dictionary<Guid, ClientWritableXlinkConflict> mInvolvedXlinks;
        MergeConflictArray mWritableXlinkConflicts;
    }
}
