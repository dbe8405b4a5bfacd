/*
 * Replaces repeated SEIDs in a serialized package with short indices into one table that is
 * written after the payload. On the writing side, IndexSeid and GetOrAddSeidIndexFromCache fill a
 * shared dictionary that numbers each distinct SEID 0, 1, 2 and so on, in order of first
 * appearance. SerializeSeidIndex writes those numbers (-1 for null), and SerializeSeidIndexCache
 * then writes the table itself. On the reading side the table comes last, so DeserializeSeidArray
 * runs after the payload. The Resolve methods then swap placeholder owners, whose Data holds the
 * index as text, for the real table entries.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    internal static class SerializeSeids
    {
        /// <summary>
        /// Walks a conflict and its nested composed conflicts recursively. It resolves the owners
        /// of both differences and, depending on the concrete type, of the result revision or of
        /// the rename to apply. Null conflicts are ignored.
        /// </summary>
        internal static
           void ResolveMergeConflictSeidFields(
           MergeConflict conflict,
           SEID[] seids)
        {
            if (conflict == null)
                return;

            ResolveDifferenceSeidFields(conflict.SrcDiff, seids);
            ResolveDifferenceSeidFields(conflict.DstDiff, seids);

            // Each type branch returns, so a conflict that matches more than one of these types is
            // handled only by the first matching check.
            if (conflict is IntermediateFileConflict)
            {
                var intermediateConflict = (IntermediateFileConflict)conflict;

                ResolveMergeConflictSeidFields(intermediateConflict.Composed, seids);

                if (intermediateConflict.ResultRevision == null)
                    return;

                intermediateConflict.ResultRevision.Owner = ResolveSeidField(
                    intermediateConflict.ResultRevision.Owner, seids);

                return;
            }

            if (conflict is FileConflict)
            {
                var fileConflict = (FileConflict)conflict;
                ResolveMergeConflictSeidFields(fileConflict.Composed, seids);
                return;
            }

            if (conflict is RenameResolutionConflict)
            {
                var renameResolutionConflict = (RenameResolutionConflict)conflict;
                ResolveDifferenceSeidFields(
                    renameResolutionConflict.DestinationRenameToApply, seids);
            }
        }

        internal static
            void ResolveDifferenceSeidFields(
            Difference diff,
            SEID[] seids)
        {
            // Differences without revision info are left untouched. The base, and for moves the
            // source revision, are resolved only when present.
            if (diff == null || diff.RevInfo == null)
                return;

            diff.RevInfo.Owner = ResolveSeidField(diff.RevInfo.Owner, seids);
            if (diff.Base != null)
                diff.Base.Owner = ResolveSeidField(diff.Base.Owner, seids);

            if (!(diff is DiffMoved))
                return;

            var movedDiff = (DiffMoved)diff;
            if (movedDiff.SrcRevInfo == null)
                return;

            movedDiff.SrcRevInfo.Owner = ResolveSeidField(
                movedDiff.SrcRevInfo.Owner, seids);
        }

        /// <summary>
        /// Parses the placeholder's Data as a decimal index into the table. With a table of three
        /// SEIDs, Data "2" returns seids[2], while "3" or "-1" returns null instead of throwing.
        /// </summary>
        internal static SEID ResolveSeidField(SEID owner, SEID[] seids)
        {
            int index = int.Parse(owner.Data);

            if (index < 0 || index >= seids.Length)
            {
                // Error!! But don't want to display a GUI.
                // That's the reason of not using CmAssert
                // Leave to the Security manager to take the decission
                // of denying the access
                return null;
            }

            return seids[index];
        }

        internal static
            void IndexSeid(SEID seid, Dictionary<SEID, short> seidIndexCache)
        {
            // Null SEIDs get no entry. A SEID already present keeps its first index, so duplicates
            // share one table slot.
            if (seid == null || seidIndexCache.ContainsKey(seid))
                return;

            AddSeidToIndex(seid, seidIndexCache);
        }

        /// <summary>
        /// Returns -1 for null, which matches the marker that SerializeSeidIndex writes and
        /// DeserializeSeidFromIndex turns back into null.
        /// </summary>
        internal static short GetOrAddSeidIndexFromCache(
            SEID seid, Dictionary<SEID, short> seidIndexCache)
        {
            if (seid == null)
                return -1;

            short index;
            if (seidIndexCache.TryGetValue(seid, out index))
                return index;

            return AddSeidToIndex(seid, seidIndexCache);
        }

        internal static
            void SerializeSeidIndexCache(
                Dictionary<SEID, short> seidIndexCache,
                PlasticBinaryWriter writer)
        {
            SEID[] seids = GetArrayFromIndex(seidIndexCache);

            // The layout is a count followed by each SEID, the same as
            // SerializedSecurityObjectManager.SerializeSEIDArray.
            writer.WriteInt32(seids.Length);

            foreach (SEID seid in seids)
            {
                SerializedSecurityObjectManager.SerializeSEID(seid, writer);
            }
        }

        internal static SEID[] DeserializeSeidArray(PlasticBinaryReader reader)
        {
            int nSeids = reader.ReadInt32();

            if (nSeids < 0)
                throw new InvalidDataException(string.Format(
                    "Invalid number of SEIDs: {0}", nSeids));

            List<SEID> seids = new List<SEID>();

            for (int i = 0; i < nSeids; ++i)
            {
                seids.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));
            }

            return seids.ToArray();
        }

        internal static
            void SerializeSeidIndex(
                SEID seid,
                Dictionary<SEID, short> seidIndexCache,
                PlasticBinaryWriter writer)
        {
            // -1 marks null. Any other SEID must already be in the cache, or the indexer throws.
            if (seid == null)
            {
                writer.WriteInt16(-1);
                return;
            }

            writer.WriteInt16(seidIndexCache[seid]);
        }

        internal static SEID DeserializeSeidFromIndex(
            SEID[] seidIndex, PlasticBinaryReader reader)
        {
            // Only -1 means null. Any other value outside the table, or a missing table, fails the
            // read.
            int seidIndexPosition = reader.ReadInt16();

            if (seidIndexPosition == -1)
                return null;

            if (seidIndex == null ||
                seidIndexPosition < 0 ||
                seidIndexPosition >= seidIndex.Length)
                throw new InvalidDataException(string.Format(
                    "Invalid SEID index: {0}", seidIndexPosition));

            return seidIndex[seidIndexPosition];
        }

        /// <summary>
        /// The new index is the count before insertion, so indices stay dense: with two entries
        /// cached, the next SEID gets 2.
        /// </summary>
        static short AddSeidToIndex(SEID seid, Dictionary<SEID, short> seidIndexCache)
        {
            short index = (short)seidIndexCache.Count;
            seidIndexCache[seid] = index;
            return index;
        }

        /// <summary>
        /// Places each SEID at its own index. Because indices are dense from 0 the array has no
        /// gaps, so {A:0, B:1} becomes [A, B].
        /// </summary>
        static SEID[] GetArrayFromIndex(Dictionary<SEID, short> seidIndexCache)
        {
            SEID[] result = new SEID[seidIndexCache.Count];
            foreach (KeyValuePair<SEID, short> entry in seidIndexCache)
                result[entry.Value] = entry.Key;
            return result;
        }
    }
}
