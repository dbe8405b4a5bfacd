/*
 * Looks up the installed WinFsp product under the machine's WOW6432Node uninstall key and reports
 * its packed version and its uninstall command. It returns false with version 0 and a null string
 * when the key, the product or its Version value is missing.
 */
using Microsoft.Win32;

namespace VcsTray.Vfs.Install
{
    internal static class QueryRegistryAboutWinFsp
    {
        internal static bool TryGetCurrent(
            out uint version,
            out string uninstallString)
        {
            using (RegistryKey uninstallKey =
                   Registry.LocalMachine.OpenSubKey(REG_64BIT_UNINSTALL))
            {
                // Without the uninstall key nothing can be found, so both outputs get their
                // defaults.
                if (uninstallKey == null)
                {
                    version = 0;
                    uninstallString = null;
                    return false;
                }

                // Scans each product subkey, and the first whose DisplayName starts with 'WinFsp '
                // decides the result. If that key has no Version value, the loop stops and the
                // method reports not installed rather than checking other entries.
                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using (RegistryKey productKey = uninstallKey.OpenSubKey(subKeyName))
                    {
                        if (!IsWinFspProductKey(productKey))
                            continue;

                        if (!TryGetVersionFromProductKey(productKey, out version))
                            break;

                        // May be null when the value is absent or not a string; an upgrade then
                        // fails in ParseProductFromUninstallString.
                        uninstallString = GetUninstallStringFromProductKey(productKey);

                        return true;
                    }
                }
            }

            version = 0;
            uninstallString = null;
            return false;
        }

        static bool IsWinFspProductKey(RegistryKey productKey)
        {
            var displayName = productKey.GetValue(REG_VALUE_DISPLAY_NAME) as string;
            return displayName != null &&
                displayName.StartsWith(DISPLAY_NAME_PREFIX_WINFSP);
        }

        static bool TryGetVersionFromProductKey(RegistryKey productKey, out uint value)
        {
            var versionValue = productKey.GetValue(REG_VALUE_VERSION);

            if (versionValue == null)
            {
                value = 0;
                return false;
            }

            // The registry returns a DWORD value boxed as int. The cast unboxes it, and Convert
            // yields the uint that the version checks compare.
            value = System.Convert.ToUInt32((int)versionValue);
            return true;
        }

        static string GetUninstallStringFromProductKey(RegistryKey productKey)
        {
            return productKey.GetValue(REG_VALUE_UNINSTALL_STRING) as string;
        }

        const string REG_64BIT_UNINSTALL =
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        const string REG_VALUE_DISPLAY_NAME = "DisplayName";
        const string REG_VALUE_VERSION = "Version";
        const string REG_VALUE_UNINSTALL_STRING = "UninstallString";
        /// <summary>
        /// The trailing space keeps names that only begin with 'WinFsp' and carry on with other
        /// letters from matching.
        /// </summary>
        const string DISPLAY_NAME_PREFIX_WINFSP = "WinFsp ";
    }
}
