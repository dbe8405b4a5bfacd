/*
 * Returns a list of revision infos by wrapping it in RevisionInfoArray. That class handles the
 * encoding, given a version-1 switch and hash flags from GetHashInfoOptions.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using System;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class RevisionInfoArrayResponseMessage : INetworkMessage
    {
        public RevisionInfoArrayResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            RevisionInfoArray list = new RevisionInfoArray(
                RevisionInfos, Version >= 1, GetHashInfoOptions(Version));

            list.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            // The reader passes null data because RevisionInfoArray fills Data while
            // deserializing. The flags must match the ones the sender used for the same version.
            RevisionInfoArray list = new RevisionInfoArray(
                null, Version >= 1, GetHashInfoOptions(Version));

            list.Deserialize(reader);
            RevisionInfos = list.Data;
        }

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        internal byte Version = 3;

        internal List<RevisionInfo> RevisionInfos;

        /// <summary>
        /// Maps the version to hash flags. Version 1 gives UseBinary plus both Fail flags, version
        /// 2 drops FailIfXxHash128OrNewer, and version 3 keeps only UseBinary.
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
