/*
 * Reads and writes the cloud drive settings file, made of key=value lines where a leading # marks
 * a comment. FromFile starts from a default UnityCloudDriveConfig and overrides only recognised
 * keys whose values parse; bad values are logged and skipped. ToFile edits the existing lines in
 * place, keeping comments and unknown lines, removing settings at their default and appending new
 * keys. Both share TryParseSettingFromLine, so a line it rejects is neither read nor changed on
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.LogWrapper;

namespace VcsTray.CloudDrive
{
    public static class ParseUnityCloudDriveConfig
    {
        /// <summary>
        /// Only ever added to keysToDelete, so a stored line with this key is dropped on the next
        /// save and ignored when reading.
        /// </summary>
        const string DEPRECATED_UPDATE_PERIOD_KEY = "updateperiod";
        const string UPDATE_ORGANIZATIONS_PERIOD_KEY = "updateorganizationsperiod";
        const string UPDATE_WORKSPACE_LIST_PERIOD_KEY = "updateworkspacelistperiod";
        const string UPDATE_WORKSPACE_CONTENT_PERIOD_KEY = "updateworkspacecontentperiod";
        const string CLOUD_DRIVE_PATH_KEY = "clouddrivepath";
        const string IS_SYNCING_PAUSED_KEY = "issyncingpaused";
        const string AUTO_START_KEY = "autostart";

        const string SEPARATOR = "=";

        /// <summary>
        /// A missing file yields defaults. Keys compare case-sensitively, so "AutoStart=true" is
        /// ignored. If a key repeats, the last valid line wins, because each match overwrites the
        /// field.
        /// </summary>
        internal static UnityCloudDriveConfig FromFile(string configFilePath)
        {
            var result = new UnityCloudDriveConfig();
            if (!File.Exists(configFilePath))
                return result;

            string[] currentContent = File.ReadAllLines(configFilePath);

            foreach (string line in currentContent)
            {
                if (!TryParseSettingFromLine(line, out ReadOnlySpan<char> storedKey, out ReadOnlySpan<char> storedValue))
                    continue;

                if (storedKey.SequenceEqual(UPDATE_ORGANIZATIONS_PERIOD_KEY.AsSpan()))
                {
                    if (!TryParseTimeSpanSetting(
                            UPDATE_ORGANIZATIONS_PERIOD_KEY,
                            storedValue,
                            out TimeSpan updateOrganizationsPeriod))
                        continue;

                    result.UpdateOrganizationsPeriod = updateOrganizationsPeriod;
                    continue;
                }

                if (storedKey.SequenceEqual(UPDATE_WORKSPACE_LIST_PERIOD_KEY.AsSpan()))
                {
                    if (!TryParseTimeSpanSetting(
                            UPDATE_WORKSPACE_LIST_PERIOD_KEY,
                            storedValue,
                            out TimeSpan updateWorkspaceListPeriod))
                        continue;

                    result.UpdateWorkspaceListPeriod = updateWorkspaceListPeriod;
                    continue;
                }

                if (storedKey.SequenceEqual(UPDATE_WORKSPACE_CONTENT_PERIOD_KEY.AsSpan()))
                {
                    if (!TryParseTimeSpanSetting(
                            UPDATE_WORKSPACE_CONTENT_PERIOD_KEY,
                            storedValue,
                            out TimeSpan updateWorkspaceContentPeriod))
                        continue;

                    result.UpdateWorkspaceContentPeriod = updateWorkspaceContentPeriod;
                    continue;
                }

                // Taken verbatim, with no check that the folder exists.
                if (storedKey.SequenceEqual(CLOUD_DRIVE_PATH_KEY.AsSpan()))
                {
                    result.CloudDrivePath = storedValue.ToString();
                    continue;
                }

                if (storedKey.SequenceEqual(IS_SYNCING_PAUSED_KEY.AsSpan()))
                {
                    if (!TryParseBoolSetting(
                            IS_SYNCING_PAUSED_KEY,
                            storedValue,
                            out bool isSyncingPaused))
                        continue;

                    result.IsSyncingPaused = isSyncingPaused;
                    continue;
                }

                if (storedKey.SequenceEqual(AUTO_START_KEY.AsSpan()))
                {
                    if (!TryParseBoolSetting(
                            AUTO_START_KEY,
                            storedValue,
                            out bool autoStart))
                        continue;

                    result.AutoStart = autoStart;
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the file's other lines intact. Example: with AutoStart false and a workspace list
        /// period of 00:05:00, an "autostart=true" line is removed. The period line is updated in
        /// place, or appended if absent.
        /// </summary>
        internal static void ToFile(
            UnityCloudDriveConfig config,
            string configFilePath)
        {
            List<string> content = File.Exists(configFilePath) ?
                new List<string>(File.ReadAllLines(configFilePath)) : new List<string>(0);

            // Remove the current settings to apply them again (to overwrite the stored values with the new ones).
            HashSet<string> keysToDelete = new HashSet<string>();

            // Delete the old settings that don't exist anymore.
            keysToDelete.Add(DEPRECATED_UPDATE_PERIOD_KEY);

            // Empty strings are the same as having the setting not configured.
            Dictionary<string, string> valuesToUpdate = new Dictionary<string, string>();

            // An empty path is neither written nor deleted, so an existing clouddrivepath line
            // stays as it was.
            if (!string.IsNullOrEmpty(config.CloudDrivePath))
                valuesToUpdate.Add(CLOUD_DRIVE_PATH_KEY, config.CloudDrivePath);

            if (config.UpdateOrganizationsPeriod.Equals(
                    UnityCloudDriveConfig.DEFAULT_UPDATE_ORGANIZATIONS_PERIOD))
            {
                keysToDelete.Add(UPDATE_ORGANIZATIONS_PERIOD_KEY);
            }
            else
            {
                // Each differing period is written with TimeSpan.ToString, e.g. "00:05:00" for
                // five minutes.
                valuesToUpdate.Add(UPDATE_ORGANIZATIONS_PERIOD_KEY, config.UpdateOrganizationsPeriod.ToString());
            }

            if (config.UpdateWorkspaceListPeriod.Equals(
                    UnityCloudDriveConfig.DEFAULT_UPDATE_WORKSPACE_LIST_PERIOD))
            {
                keysToDelete.Add(UPDATE_WORKSPACE_LIST_PERIOD_KEY);     
            }
            else
            {
                valuesToUpdate.Add(UPDATE_WORKSPACE_LIST_PERIOD_KEY, config.UpdateWorkspaceListPeriod.ToString());
            }

            if (config.UpdateWorkspaceContentPeriod.Equals(
                    UnityCloudDriveConfig.DEFAULT_UPDATE_WORKSPACE_CONTENT_PERIOD))
            {
                keysToDelete.Add(UPDATE_WORKSPACE_CONTENT_PERIOD_KEY);       
            }
            else
            {
                valuesToUpdate.Add(UPDATE_WORKSPACE_CONTENT_PERIOD_KEY, config.UpdateWorkspaceContentPeriod.ToString());
            }

            if (!config.IsSyncingPaused)
            {
                // Note that we don't want to persist the default setting
                keysToDelete.Add(IS_SYNCING_PAUSED_KEY);    
            }
            else
            {
                // Stored as lowercase "true". bool.TryParse ignores case, so either form reads
                // back.
                valuesToUpdate.Add(IS_SYNCING_PAUSED_KEY, 
                    config.IsSyncingPaused.ToString().ToLowerInvariant());
            }

            if (!config.AutoStart)
            {
                // Note that we don't want to persist the default setting
                keysToDelete.Add(AUTO_START_KEY);    
            }
            else
            {
                valuesToUpdate.Add(AUTO_START_KEY, 
                    config.AutoStart.ToString().ToLowerInvariant());
            }

            // Walks backwards so RemoveAt does not shift lines not yet visited. With duplicate
            // keys, the last line is updated first and the key then leaves valuesToUpdate, so
            // earlier duplicates keep old values. Since FromFile lets the last line win, the new
            // value is still the one read.
            for (int i = content.Count - 1; i >= 0; i--)
            {
                if (!TryParseSettingFromLine(content[i], out ReadOnlySpan<char> key, out ReadOnlySpan<char> storedValue))
                    continue;

                string keyString = key.ToString();
                if (keysToDelete.Contains(keyString))
                {
                    content.RemoveAt(i);
                    continue;
                }

                if (!valuesToUpdate.TryGetValue(keyString, out string valueString))
                    continue;

                valuesToUpdate.Remove(keyString);     
                // An unchanged value keeps the original line text, spacing included. Changed lines
                // are rewritten in compact key=value form.
                if (storedValue.Equals(valueString.AsSpan(), StringComparison.Ordinal))
                    continue;

                content[i] = key.ToString() + SEPARATOR + valueString;
            }

            // The file is rewritten even when no line changed.
            if (valuesToUpdate.Count == 0)
            {
                File.WriteAllLines(configFilePath, content);
                return;
            }

            // write the changed values
            content = new List<string>(content);
            foreach (var kvp in valuesToUpdate)
                content.Add(kvp.Key + SEPARATOR + kvp.Value);

            File.WriteAllLines(configFilePath, content);
        }

        static bool TryParseTimeSpanSetting(
            string settingName,
            ReadOnlySpan<char> storedValue,
            out TimeSpan timeSpan)
        {
            if (TimeSpan.TryParse(storedValue, out timeSpan))
                return true;

            mLog.WarnFormat(
                "Invalid value for {0} ('{1}') setting. Skipped",
                settingName, storedValue.ToString());
            return false;
        }

        static bool TryParseBoolSetting(
            string settingName,
            ReadOnlySpan<char> storedValue,
            out bool result)
        {
            if (bool.TryParse(storedValue, out result))
                return true;

            mLog.WarnFormat(
                "Invalid value for {0} ('{1}') setting. Skipped",
                settingName, storedValue.ToString());
            return false;
        }

        /// <summary>
        /// Returns false for blank lines, comments, lines without "=", an empty key or value, or a
        /// value that itself contains "=". Example: " autostart = true " gives key "autostart" and
        /// value "true", while "clouddrivepath=a=b" is rejected.
        /// </summary>
        static bool TryParseSettingFromLine(
            ReadOnlySpan<char> line,
            out ReadOnlySpan<char> key,
            out ReadOnlySpan<char> value)
        {
            key = value = default;
            line = line.Trim();
            if (line.IsEmpty)
                return false;

            // Skip the line of comments
            if (line[0] == '#')
                return false;  

            // The first "=" splits key from value. Any later "=" makes the line invalid at the
            // return check.
            int separatorIndex = line.IndexOf(SEPARATOR.AsSpan());
            if (separatorIndex == -1)
                return false;

            key = line.Slice(0, separatorIndex).Trim();
            value = line.Slice(separatorIndex + 1).Trim();

            return !key.IsEmpty
                && !value.IsEmpty
                && value.IndexOf(SEPARATOR.AsSpan()) == -1;
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
