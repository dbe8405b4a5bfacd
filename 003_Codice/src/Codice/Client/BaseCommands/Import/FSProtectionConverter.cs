/*
 * Maps an integer item protection value to a six-digit octal mode string, and tests protection
 * values against a few fixed ones. Symlinks map to "120000", values with an owner, group or others
 * execute bit map to "100755", and everything else maps to "100644". That includes -1, which means
 * undefined.
 */
namespace Codice.Client.BaseCommands.Import
{
    internal class FSProtectionConverter
    {
        internal static string GetOctalStringFromDecimalValue(int fsprot, bool bIsSymlink)
        {
            if (bIsSymlink) return SYMLINK_OCTAL;

            if (IsExecutable(fsprot))
                return EXEC_OCTAL;

            return NO_EXEC_OCTAL;
        }

        /// <summary>
        /// For example, 493 has bit 64 set, so it is executable and maps to "100755"; 420 has none
        /// of bits 64, 8 or 1 set, so it maps to "100644".
        /// </summary>
        internal static bool IsExecutable(
            int fsprot)
        {
            if (fsprot == UNDEF_FSPROT)
                return false;

            return
                IsSet(fsprot, OWNER_EXECUTE) ||
                IsSet(fsprot, GROUP_EXECUTE) ||
                IsSet(fsprot, OTHERS_EXECUTE);
        }

        /// <summary>
        /// Exact equality only; any other value, even one with the group write bit set, returns
        /// false.
        /// </summary>
        internal static bool IsGroupWritable(int fsprot)
        {
            return fsprot == FILE_MODE_GROUP_WRITABLE;
        }

        internal static bool IsLink(int fsprot)
        {
            return fsprot == FILE_MODE_SYMLINK;
        }

        static bool IsSet(int val, int valToCheck)
        {
            return (val & valToCheck) == valToCheck;
        }

        const string SYMLINK_OCTAL = "120000";
        const string EXEC_OCTAL = "100755";
        const string NO_EXEC_OCTAL = "100644";

        const int UNDEF_FSPROT = -1;
        const int OWNER_EXECUTE = 64;
        const int GROUP_EXECUTE = 8;
        const int OTHERS_EXECUTE = 1;

        const int FILE_MODE_GROUP_WRITABLE = 33204;
        const int FILE_MODE_SYMLINK = 57344;
    }
}
