/*
 * Decides which sync settings to use by combining those given for a run with those stored from an
 * earlier sync. At least one of the two must name a repository, or it throws. With no stored
 * settings, the given ones are returned unchanged. Otherwise the stored repository, root path,
 * branch folders and last synced changesets are copied into the given settings, after checking
 * that any repository given matches the stored one.
 */
using Codice.Client.BaseCommands;
using System;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class SyncSettingsChecker
    {
        internal static SyncSettings CheckSettings(
            SyncSettings syncSettings, SyncSettings storedSettings,
            string objectName, string settingsStorageFolder)
        {
            CheckEmptySettings(syncSettings, storedSettings, objectName);

            if (storedSettings == null)
                return syncSettings;

            // When no repository is given, the stored settings are adopted without any comparison.
            if (syncSettings.Repository == null)
            {
                syncSettings.ReuseStoredSettings(storedSettings);
                return syncSettings;
            }

            // Matching uses the given settings' case-insensitivity flag to compare root paths or
            // branch folders. A mismatch throws a message naming the stored URL and the storage
            // folder.
            if (!storedSettings.SameSettings(syncSettings))
            {
                throw new Exception(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncSettingsNotMatch),
                        objectName,
                        storedSettings.Repository.Url,
                        settingsStorageFolder));
            }

            syncSettings.ReuseStoredSettings(storedSettings);
            return syncSettings;
        }

        /// <summary>
        /// Throws only when neither object names a repository; for example, stored settings are
        /// null and the given Repository is null.
        /// </summary>
        private static void CheckEmptySettings(
            SyncSettings syncSettings,
            SyncSettings storedSettings,
            string name)
        {
            if (storedSettings != null && storedSettings.Repository != null)
                return;

            if (syncSettings != null && syncSettings.Repository != null)
                return;

            throw new Exception(
                string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncNoSettingsNoStore), name));
        }
    }
}
