/*
 * Makes sure the WinFsp driver is installed and current before it is used. It asks the user to
 * install or upgrade where needed and reports each result in a message box. It returns true when
 * the driver was already up to date or the install or upgrade succeeded.
 */
using Codice.Client.Common;

namespace VcsTray.Vfs.Install
{
    internal static class InstallOrUpgradeWinFsp
    {
        internal static bool IfNeeded()
        {
            uint winFspCurrentVersion;
            string winFspUninstallString;

            if (!QueryRegistryAboutWinFsp.TryGetCurrent(
                    out winFspCurrentVersion,
                    out winFspUninstallString))
            {
                // not installed...
                return FirstInstall();
            }

            // installed...

            if (InstallWinFspDriver.IsVersionUpToDate(winFspCurrentVersion))
                return true;

            // Installed but older than the bundled release. Versions not below the
            // DoesVersionRequireToReboot threshold are uninstalled and reinstalled; older ones
            // only get an error and false.
            if (!InstallWinFspDriver.DoesVersionRequireToReboot(winFspCurrentVersion))
            {
                return Upgrade(winFspUninstallString);
            }

            GuiMessage.ShowError(Localization.Get().GetString(
                Localization.Name.WinFspVersionIsTooOld));
            return false;
        }

        /// <summary>
        /// Shows the installer's result message as an information box or an error box, matching the
        /// outcome.
        /// </summary>
        static bool FirstInstall()
        {
            string result;
            bool wasInstalled = InstallWinFspDriver.Install(out result);

            if (!wasInstalled)
            {
                GuiMessage.ShowError(result);
                return false;
            }

            GuiMessage.ShowInformation(result);
            return true;
        }

        /// <summary>
        /// Same reporting as FirstInstall, but the old product is removed first by way of its
        /// uninstall string.
        /// </summary>
        static bool Upgrade(string uinstallString)
        {
            string result;
            bool wasUpgraded = InstallWinFspDriver.Upgrade(uinstallString, out result);

            if (!wasUpgraded)
            {
                GuiMessage.ShowError(result);
                return false;
            }

            GuiMessage.ShowInformation(result);
            return true;
        }
    }
}
