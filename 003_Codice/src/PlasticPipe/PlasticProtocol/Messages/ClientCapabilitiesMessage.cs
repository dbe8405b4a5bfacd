/*
 * Packs a client's handshake capabilities into six bytes. The first byte is a leading byte that
 * clients set to zero. The second holds a protocol version in its low three bits and capability
 * flags in its high bits. The third holds compression options, and the last three are bytes that
 * clients set to zero. Clients build the message with CreateForClient.Create and send it with
 * Write. Servers rebuild it from a raw buffer or a reader through CreateForServer and query it
 * with SkipNegotiation, StartSsl, GetVersion and SupportsLz4. Write and both server factories
 * share one byte order, so a change to one needs the same change in the other two.
 */
using System;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ClientCapabilitiesMessage
    {
        /// <summary>
        /// The flag values sit at bits 4 and 7, above the low three bits, so they never overlap the
        /// version stored in the same byte.
        /// </summary>
        [Flags]
        public enum BasicClientCapabilities : byte
        {
            None = 0,
            StartSsl = 1 << 4,
            SkipNegotiation = 1 << 7
        }

        [Flags]
        public enum ZipOptions : byte
        {
            None = 0,
            Lz4 = 1 << 0
        }

        internal bool SkipNegotiation()
        {
            return IsOptionSet(mBasicClientCapabilities, 
                (byte)BasicClientCapabilities.SkipNegotiation);
        }

        internal bool StartSsl()
        {
            return IsOptionSet(mBasicClientCapabilities, 
                (byte)BasicClientCapabilities.StartSsl);
        }

        /// <summary>
        /// Masks off the flag bits. For a stored byte of 19 (StartSsl 16 plus version 3), 19 &amp;
        /// 7 yields 3.
        /// </summary>
        internal byte GetVersion()
        {
            return (byte)(mBasicClientCapabilities & VERSION_MASK);
        }

        internal bool SupportsLz4()
        {
            return IsOptionSet(mZipOptions, (byte)ZipOptions.Lz4);
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte(mZeroes);
            writer.WriteByte(mBasicClientCapabilities);
            writer.WriteByte(mZipOptions);
            writer.WriteByte(mFuture00);
            writer.WriteByte(mFuture01);
            writer.WriteByte(mFuture02);
        }

        public static class CreateForServer
        {
            /// <summary>
            /// Reads buffer indexes 0 through 5, so the buffer needs at least six bytes or the
            /// indexing throws. Any bytes after index 5 are ignored.
            /// </summary>
            internal static ClientCapabilitiesMessage FromBuffer(byte[] buffer)
            {
                ClientCapabilitiesMessage result = new ClientCapabilitiesMessage();
                result.mZeroes = buffer[0];
                result.mBasicClientCapabilities = buffer[1];
                result.mZipOptions = buffer[2];
                result.mFuture00 = buffer[3];
                result.mFuture01 = buffer[4];
                result.mFuture02 = buffer[5];
                return result;
            }

            public static ClientCapabilitiesMessage FromReader(
                PlasticBinaryReader reader)
            {
                ClientCapabilitiesMessage result = new ClientCapabilitiesMessage();
                result.mZeroes = reader.ReadByte();
                result.mBasicClientCapabilities = reader.ReadByte();
                result.mZipOptions = reader.ReadByte();
                result.mFuture00 = reader.ReadByte();
                result.mFuture01 = reader.ReadByte();
                result.mFuture02 = reader.ReadByte();
                return result;
            }
        }

        public static class CreateForClient
        {
            public static ClientCapabilitiesMessage Create(
                byte version,
                BasicClientCapabilities caps,
                ZipOptions zipOptions)
            {
                // SkipNegotiation must be sent alone. Caps equal to exactly SkipNegotiation
                // passes, while SkipNegotiation | StartSsl throws.
                if (IsOptionSet((byte)caps, 
                    (byte)BasicClientCapabilities.SkipNegotiation)
                    && BasicClientCapabilities.SkipNegotiation != caps)
                {
                    throw new ArgumentException(
                        "SkipNegotiation cannot be combined with any other capability");
                }

                // VERSION_MASK is 7, so versions 0 to 7 fit in the low three bits. Without this
                // check, a version of 16 would OR into the StartSsl bit.
                if (version > VERSION_MASK)
                {
                    throw new ArgumentException(
                        "Version cannot be bigger than " + VERSION_MASK);
                }

                ClientCapabilitiesMessage result = new ClientCapabilitiesMessage();
                result.mZeroes = 0;
                // For version 2 with StartSsl this stores 16 | 2 = 18.
                result.mBasicClientCapabilities = (byte)((byte)caps | version);
                result.mZipOptions = (byte)zipOptions;
                result.mFuture00 = 0;
                result.mFuture01 = 0;
                result.mFuture02 = 0;
                return result;
            }
        }

        /// <summary>
        /// Returns true only when every bit of option is present in options.
        /// </summary>
        static bool IsOptionSet(byte options, byte option)
        {
            return ((options & option) == option);
        }

        byte mZeroes;
        byte mBasicClientCapabilities;
        byte mZipOptions;
        byte mFuture00;
        byte mFuture01;
        byte mFuture02;

        const byte VERSION_MASK = (1 << 3) - 1;
    }
}
