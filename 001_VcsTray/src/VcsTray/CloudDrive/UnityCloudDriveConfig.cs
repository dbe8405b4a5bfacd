/*
 * Holds the cloud drive settings: its folder path, paused and auto-start flags, and three polling
 * periods that default to 2 minutes for organizations, 60 seconds for workspace lists and 5
 * seconds for workspace content.
 */
using System;

namespace VcsTray.CloudDrive
{
    internal class UnityCloudDriveConfig
    {
        internal static readonly TimeSpan DEFAULT_UPDATE_ORGANIZATIONS_PERIOD = TimeSpan.FromMinutes(2);
        internal static readonly TimeSpan DEFAULT_UPDATE_WORKSPACE_LIST_PERIOD = TimeSpan.FromSeconds(60);
        internal static readonly TimeSpan DEFAULT_UPDATE_WORKSPACE_CONTENT_PERIOD = TimeSpan.FromSeconds(5);

        /// <summary>
        /// File name under which these settings are stored.
        /// </summary>
        internal const string CLOUD_DRIVE_CONFIG_FILE_NAME = "unityclouddrive.conf";

        internal string CloudDrivePath;
        internal bool IsSyncingPaused;
        internal bool AutoStart;
        internal TimeSpan UpdateOrganizationsPeriod = DEFAULT_UPDATE_ORGANIZATIONS_PERIOD;
        internal TimeSpan UpdateWorkspaceListPeriod = DEFAULT_UPDATE_WORKSPACE_LIST_PERIOD;
        internal TimeSpan UpdateWorkspaceContentPeriod = DEFAULT_UPDATE_WORKSPACE_CONTENT_PERIOD;
    }
}
