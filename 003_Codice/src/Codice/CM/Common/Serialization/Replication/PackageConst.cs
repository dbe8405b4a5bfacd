/*
 * Maps between package header strings and version numbers. A fixed legacy string means version 0,
 * and any other header must be the prefix followed by a decimal integer. AssertValidVersion
 * rejects numbers above MAX_SUPPORTED_VERSION, and GetVersionString builds the header for a given
 * number.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    using System;

    public static class PackageConst
    {
        public static int MAX_SUPPORTED_VERSION = 1;

        private const string PLASTIC_PACKAGE_VERSION_LEGACY = "PLASTICSCM-5.4.8-package";
        private const string PLASTIC_PACKAGE_VERSION_PREFIX = "PLASTICSCM-package_v";

        public static void AssertValidVersion(string versionString)
        {
            int versionNumber = GetVersionNumber(versionString);

            // Malformed strings never reach this comparison, since GetVersionNumber throws
            // UNKNOWN_REPLICATION_PACKAGE_VERSION_STRING for them first.
            if (versionNumber <= MAX_SUPPORTED_VERSION)
                return;

            throw new CmException(
                "ERROR_CANT_IMPORT_INVALID_PACKAGE", "0, 1", versionString);
        }

        public static int GetVersionNumber(string versionString)
        {
            if (versionString == PLASTIC_PACKAGE_VERSION_LEGACY)
                return 0;

            if (!versionString.StartsWith(PLASTIC_PACKAGE_VERSION_PREFIX))
            {
                throw new CmException(
                "UNKNOWN_REPLICATION_PACKAGE_VERSION_STRING", versionString);
            }

            // The slice is everything after the prefix. For example, the prefix plus "1" yields
            // "1" and version 1, while an empty or non-numeric tail fails the TryParse below.
            ReadOnlySpan<char> version = versionString
                .AsSpan()
                .Slice(PLASTIC_PACKAGE_VERSION_PREFIX.Length,
                        versionString.Length - PLASTIC_PACKAGE_VERSION_PREFIX.Length);

            if (!int.TryParse(version, out int result))
            {
                throw new CmException(
                    "UNKNOWN_REPLICATION_PACKAGE_VERSION_STRING", versionString);
            }

            return result;
        }

        public static string GetVersionString(int versionNumber)
        {
            // Mirrors GetVersionNumber: 0 gives the legacy string, and 2 gives the prefix followed
            // by "2".
            return versionNumber == 0 ?
                PLASTIC_PACKAGE_VERSION_LEGACY :
                PLASTIC_PACKAGE_VERSION_PREFIX + versionNumber;
        }

        public static int GetMaxSupportedVersion()
        {
            return 1;
        }
    }
}
