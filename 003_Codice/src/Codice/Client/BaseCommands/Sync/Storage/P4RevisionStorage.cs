/*
 * Maps a Perforce depot path and revision pair to an integer revision id. The mapping is kept in a
 * paged key-value store on disk under "p4rev-index". Lookups go through mMissingP4Revs, a set of
 * specs already found absent, so repeated misses skip the store. SaveRevisionMapping drops a spec
 * from that set before writing it. Flush empties the set after flushing the store's caches. Absent
 * mappings come back as -1.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.Foreign.P4;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class P4RevisionStorage
    {
        /// <summary>
        /// The store file is "p4rev-index" inside storagePath; the store is built with
        /// P4RevisionOperations for serialization, paging and key equality, and a third argument of
        /// 5000.
        /// </summary>
        public static P4RevisionStorage Build(string storagePath)
        {
            KeyValueStorage<P4RevisionSpec, int> p4RevPlasticRevIdStorage =
                new KeyValueStorage<P4RevisionSpec, int>(
                    Path.Combine(storagePath, "p4rev-index"),
                    new P4RevisionOperations(),
                    5000);

            return new P4RevisionStorage(p4RevPlasticRevIdStorage);
        }

        /// <summary>
        /// Clearing the miss set here means the next lookup of a previously missing spec queries
        /// the store again, which picks up mappings written outside this instance.
        /// </summary>
        public void Flush()
        {
            mP4RevRevIdStorage.FlushCaches();
            mMissingP4Revs.Clear();
        }

        public void SaveRevisionMapping(long revId, string p4DepotPath, int p4Rev)
        {
            P4RevisionSpec p4Spec = new P4RevisionSpec(p4DepotPath, p4Rev);

            // Remove the missing storage if it is there, as it may be an import attempt later on, once the read only table has been generated.
            mMissingP4Revs.Remove(p4Spec);

            // The store holds int values, so revId is narrowed to 32 bits here and read back
            // widened to long.
            mP4RevRevIdStorage.Set(p4Spec, (int)revId);
        }

        public long GetRevisionId(string p4DepotPath, int p4Rev)
        {
            P4RevisionSpec p4Spec = new P4RevisionSpec(p4DepotPath, p4Rev);

            long revId;
            // -1 stands for "no mapping", both for a spec already in the miss set and for one the
            // store does not hold.
            return TryGetRevisionIdFromSpec(p4Spec, out revId) ? revId : -1;
        }

        /// <summary>
        /// The miss set is checked first; only on a miss there is the store queried, and a failed
        /// store lookup adds the spec to the set. It stays there until Flush or a
        /// SaveRevisionMapping for the same spec.
        /// </summary>
        public bool TryGetRevisionIdFromSpec(P4RevisionSpec p4Spec, out long revId)
        {
            if (mMissingP4Revs.Contains(p4Spec))
            {
                revId = -1;
                return false;
            }

            int plasticRevId;
            if (mP4RevRevIdStorage.Get(p4Spec, out plasticRevId))
            {
                revId = plasticRevId;
                return true;
            }

            mMissingP4Revs.Add(p4Spec);
            revId = -1;
            return false;
        }

        /// <summary>
        /// Provides type-specific conversions for P4RevisionSpec/int entries for KeyValueStorage
        /// </summary>
        private class P4RevisionOperations : KeyValueStorage<P4RevisionSpec, int>.ITypeOperations
        {
            /// <summary>
            /// Record layout is depot path, then Perforce revision as Int32, then revision id as
            /// Int32; Read must consume fields in this same order.
            /// </summary>
            public void Write(PlasticBinaryWriter writer, P4RevisionSpec p4Rev, int revId)
            {
                writer.WriteString(p4Rev.DepotPath);
                writer.WriteInt32(p4Rev.Rev);
                writer.WriteInt32(revId);
            }

            public P4RevisionSpec Read(BinaryReader reader, out int revId)
            {
                string depot = reader.ReadString();
                int rev = reader.ReadInt32();
                revId = reader.ReadInt32();

                return new P4RevisionSpec(depot, rev);
            }

            /// <summary>
            /// Only the depot path feeds the page number, so all revisions of one path land on the
            /// same page. The hash starts at 5381 and, for each char up to the first NUL,
            /// multiplies by 33 and XORs the char. Example "a": 5381*33 = 177573 (0x2B5A5), XOR 97
            /// gives 0x2B5C4.
            /// </summary>
            public ushort GetPageNumber(P4RevisionSpec p4Rev)
            {
                int hash = 5381;

                foreach (char c in p4Rev.DepotPath)
                {
                    if (c == '\0')
                        break;

                    hash = ((hash << 5) + hash) ^ c;
                }

                // Int arithmetic wraps silently in the default unchecked context, and the cast
                // keeps the low 16 bits: 0x2B5C4 becomes 0xB5C4, page 46532.
                return (ushort)hash;
            }

            public IEqualityComparer<P4RevisionSpec> GetComparer()
            {
                return new P4VersionSpecEqualityComparer();
            }
        }

        /// <summary>
        /// Two specs are equal when the revisions match and the depot paths match ordinally. The
        /// hash is (Rev*33) XOR the path hash, since + binds tighter than ^; for Rev 2 that is 66 ^
        /// DepotPath.GetHashCode().
        /// </summary>
        private class P4VersionSpecEqualityComparer : IEqualityComparer<P4RevisionSpec>
        {
            bool IEqualityComparer<P4RevisionSpec>.Equals(P4RevisionSpec x, P4RevisionSpec y)
            {
                return x.Rev == y.Rev && StringComparer.Ordinal.Equals(x.DepotPath, y.DepotPath);
            }

            int IEqualityComparer<P4RevisionSpec>.GetHashCode(P4RevisionSpec spec)
            {
                return (spec.Rev << 5) + spec.Rev ^ spec.DepotPath.GetHashCode();
            }
        }

        private P4RevisionStorage(
            KeyValueStorage<P4RevisionSpec, int> p4RevPlasticRevIdStorage)
        {
            mP4RevRevIdStorage = p4RevPlasticRevIdStorage;
        }

        private readonly KeyValueStorage<P4RevisionSpec, int> mP4RevRevIdStorage;
        /// <summary>
        /// Uses the same comparer as the store, so a spec counted as missing here is the same key
        /// the store would be asked for.
        /// </summary>
        private readonly HashSet<P4RevisionSpec> mMissingP4Revs = new HashSet<P4RevisionSpec>(new P4VersionSpecEqualityComparer());
    }
}
