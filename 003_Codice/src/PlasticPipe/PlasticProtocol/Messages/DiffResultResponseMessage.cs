/*
 * Carries a diff result as a version byte, the difference list, and then the revision merges.
 * Serialize replaces a null Diffs or MergeChanges in the object it is given with an empty one
 * before writing. Deserialize always builds a fresh DiffResult. Versions 0 to 3 are checked on
 * read. The version also picks the binary switch and the hash flags for both directions.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class DiffResultResponseMessage : INetworkMessage
    {
        internal DiffResult DiffResult;
        internal byte Version = 3;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Null becomes an empty list so the serializer always gets a list. This changes the
            // caller's DiffResult as a side effect.
            if (DiffResult.Diffs == null)
                DiffResult.Diffs = new List<Difference>();

            SerializeMergeResult.SerializeDifferenceList(
                DiffResult.Diffs, Version >= 1, GetHashInfoOptions(Version), writer);

            if (DiffResult.MergeChanges == null)
                DiffResult.MergeChanges = new RevisionMerge[0];

            SerializeRevisionMerges.Serialize(DiffResult.MergeChanges, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            DiffResult = new DiffResult();
            // The difference deserializer fills the list it is given instead of returning one, so
            // the list must exist first.
            DiffResult.Diffs = new List<Difference>();

            SerializeMergeResult.DeserializeDifferenceList(
                DiffResult.Diffs, Version >= 1, GetHashInfoOptions(Version), reader);

            DiffResult.MergeChanges = SerializeRevisionMerges.Deserialize(reader);
        }

        /// <summary>
        /// Example: version 1 gives UseBinary | FailIfXxHash128OrNewer | FailIfSha256OrNewer, and
        /// version 3 gives UseBinary alone.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;

            if (version >= 1)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }
    }
}
