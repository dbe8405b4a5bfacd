/*
 * Reads and writes the one-byte method version that each message class writes first. Serialize
 * writes the byte as given. The DeserializeCheck methods read it, throw
 * MethodVersionNotSupportedException when it falls outside their accepted range, and return it
 * otherwise. The exception can later be told which method failed, which changes its message.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public static class MethodVersion
    {
        /// <summary>
        /// ZERO and Version00 hold the same value.
        /// </summary>
        public const byte ZERO = 0;

        public const byte Version00 = 0;
        public const byte Version01 = 1;
        public const byte Version02 = 2;

        public static void Serialize(PlasticBinaryWriter writer, byte version)
        {
            writer.WriteByte(version);
        }

        public static byte DeserializeCheckVersionZero(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            if (version != 0)
            {
                // The minimum and maximum are both 0, so the message reports the single accepted
                // version.
                throw new MethodVersionNotSupportedException(0, 0, version);
            }

            return version;
        }

        public static byte DeserializeCheckVersionOne(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            if (version != 1)
            {
                throw new MethodVersionNotSupportedException(1, 1, version);
            }

            return version;
        }

        public static byte DeserializeCheckVersionZeroOrOne(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            // Accepts exactly 0 and 1, letting messages that add a field in version 1 still read
            // version-0 senders.
            if (version != 0 && version != 1)
                throw new MethodVersionNotSupportedException(0, 1, version);

            return version;
        }

        /// <summary>
        /// The bounds are inclusive: with min 1 and max 2, versions 1 and 2 pass while 0 or 3
        /// throw.
        /// </summary>
        public static byte DeserializeCheckVersion(
            PlasticBinaryReader reader,
            byte minSupportedVersion,
            byte maxSupportedVersion)
        {
            byte version = reader.ReadByte();

            if (version < minSupportedVersion || version > maxSupportedVersion)
            {
                throw new MethodVersionNotSupportedException(
                    minSupportedVersion, maxSupportedVersion, version);
            }

            return version;
        }

        public class MethodVersionNotSupportedException : Exception
        {
            public readonly byte MinVersionSupported;
            public readonly byte MaxVersionSupported;
            public readonly byte VersionNotSupported;

            /// <summary>
            /// The method is set after the exception is created up to the point of the Exception of
            /// handling where the MethodVersionNotSupportedException should be catchen
            /// </summary>
            volatile PlasticMethods mMethod = PlasticMethods.Unknow;

            public MethodVersionNotSupportedException(
                byte minVersionSupported,
                byte maxVersionSupported,
                byte versionNotSupported)
            {
                MinVersionSupported = minVersionSupported;
                MaxVersionSupported = maxVersionSupported;
                VersionNotSupported = versionNotSupported;
            }

            public override string Message 
            { 
                get 
                {
                    // Unknow is the default, so until SetMethod is called the text leaves out the
                    // method name. For example, version 3 against a 0–1 range reads "The method
                    // version 3 is not supported. Minimum supported version 0. Maximum supported
                    // version 1."
                    if (mMethod == PlasticMethods.Unknow)
                    {
                        return string.Format(
                            "The method version {0} is not supported. " +
                            "Minimum supported version {1}. Maximum supported version {2}.",
                            VersionNotSupported,
                            MinVersionSupported,
                            MaxVersionSupported);
                    }

                    return string.Format(
                        "The version {0} is not supported for method {1}. " +
                        "Minimum supported version {2}. Maximum supported version {3}.",
                        VersionNotSupported,
                        mMethod,
                        MinVersionSupported,
                        MaxVersionSupported);
                }
            }

            /// <summary>
            /// Storing into the volatile field makes the new method visible to any thread that
            /// later reads Message.
            /// </summary>
            public void SetMethod(PlasticMethods method)
            {
                mMethod = method;
            }
        }

        /// <summary>
        /// Carries the raw 16-bit method number that could not be matched.
        /// </summary>
        public class MethodNotFoundException : Exception
        {
            public readonly UInt16 MethodNotFound;

            public MethodNotFoundException(UInt16 method)
            {
                MethodNotFound = method;
            }

            public override string Message
            {
                get
                {
                    // The number is cast to PlasticMethods for formatting, so a defined value
                    // prints by name and an undefined one prints as the number.
                    return string.Format(
                        "The method {0} is not supported.",
                        (PlasticMethods)MethodNotFound);
                }
            }
        }
    }
}
