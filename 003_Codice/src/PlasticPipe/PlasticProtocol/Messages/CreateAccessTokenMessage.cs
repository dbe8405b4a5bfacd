/*
 * Requests a new access token with an optional description and, from version one on, an optional
 * lifetime. Each optional value is preceded by a boolean presence flag. The reader mirrors the
 * writer field by field and stops at the same version check.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateAccessTokenMessage : INetworkMessage
    {
        public string Description;
        public TimeSpan? Lifetime;

        public byte Version = (byte)VersionNumber.ONE;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag lets a null description round-trip as null instead of being written as a
            // string.
            writer.WriteBool(Description != null);

            if (Description != null)
                writer.WriteString(Description);

            // A version-zero message ends after the description, so the lifetime is never sent to
            // a version-zero peer.
            if (Version == (byte)VersionNumber.ZERO)
                return;

            writer.WriteBool(Lifetime.HasValue);
            // The lifetime travels as ticks of 100 ns: 30 minutes is written as 18,000,000,000.
            if (Lifetime.HasValue)
                writer.WriteInt64(Lifetime.Value.Ticks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            if (reader.ReadBoolean())
                Description = reader.ReadString();

            if (Version == (byte)VersionNumber.ZERO)
                return;

            // When the flag is false, Lifetime keeps its current value, which is null on a fresh
            // instance.
            if (!reader.ReadBoolean())
                return;

            Lifetime = new TimeSpan(reader.ReadInt64());
        }
    }
}
