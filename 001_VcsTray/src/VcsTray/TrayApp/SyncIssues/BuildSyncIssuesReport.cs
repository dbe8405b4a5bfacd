/*
 * Builds the plain-text sync issues report for one workspace, along with header pieces the rest of
 * the tray UI can call on their own. BuildReport writes a header line with the workspace name, the
 * time since the last sync and the issue count. It then writes either the single monitor issue
 * alone or the download and upload sections, each with a count line followed by indented path and
 * error pairs.
 */
using System;
using System.IO;
using System.Text;

using PlasticGui;
using static VcsTray.CloudDrive.SyncStatus;
using Codice.Client.Common;
using Codice.CM.Common;

namespace VcsTray.TrayApp.SyncIssues
{
    internal static class BuildSyncIssuesReport
    {
        internal static string BuildReport(
            string wkPath,
            WorkspaceSyncIssues workspaceSyncIssues,
            bool hasMultipleOrganizations)
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine(GetWorkspaceHeaderText(
                wkPath, workspaceSyncIssues, hasMultipleOrganizations));

            // When there is a monitoring issue, it overrides the download/upload issues,
            // so we don't show any sync operation issue.
            if (workspaceSyncIssues.HasMonitorIssue())
            {
                result.AppendLine(GetMonitorIssueText(workspaceSyncIssues.MonitorIssue));
                return result.ToString();
            }

            // Either section may be missing; with neither, the report is just the header line.
            if (workspaceSyncIssues.HasDownloadIssues())
            {
                AppendOperationIssues(
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.DownloadedIssue),
                    workspaceSyncIssues.DownloadIssues, result);
            }

            if (workspaceSyncIssues.HasUploadIssues())
            {
                AppendOperationIssues(
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.UploadedIssue),
                    workspaceSyncIssues.UploadIssues, result);
            }

            return result.ToString();
        }

        internal static string GetWorkspaceHeaderName(string wkPath, bool hasMultipleOrganizations)
        {
            // For "/wks/acme/docs" this gives "docs", or "acme/docs" when several organizations
            // exist, since the parent folder name stands for the organization.
            string wkName = Path.GetFileName(wkPath);
            if (!hasMultipleOrganizations)
                return wkName;

            string wkOrganization = Path.GetFileName(Path.GetDirectoryName(wkPath));
            return wkOrganization + "/" + wkName;
        }

        internal static string GetWorkspaceSyncDetails(DateTime lastUpdateTimeUtc, int issuesCount)
        {
            // The UTC timestamp is converted to local time before the relative "time ago" text is
            // made, and that text is lower-cased.
            string syncDetails = PlasticLocalization.GetString(
                PlasticLocalization.Name.LastSyncDetails,
                Codice.Client.Common.Time.GetTimeAgoString(
                    lastUpdateTimeUtc.ToLocalTime()).ToLower());

            return string.Format("{0} {1}",
                syncDetails,
                GetSyncIssuesDetails(issuesCount));
        }

        internal static string GetSyncIssuesDetails(int issuesCount)
        {
            // Only a count of exactly 1 uses the singular string; every other count, including 0,
            // uses the plural form with the number.
            if (issuesCount == 1)
                return PlasticLocalization.GetString(
                    PlasticLocalization.Name.OneIssueReported);

            return PlasticLocalization.GetString(
                PlasticLocalization.Name.IssuesReported, issuesCount);
        }

        static void AppendOperationIssues(
            string operationText,
            System.Collections.Generic.List<ErrorMessage> syncIssues,
            StringBuilder result)
        {
            result.AppendLine(GetOperationIssuesHeaderText(
                operationText, syncIssues.Count));

            // Each issue takes two lines: "  - " plus the path, then the error text indented four
            // spaces beneath it.
            foreach (ErrorMessage eachError in syncIssues)
            {
                result.AppendLine(
                    "  - " + eachError.Path + Environment.NewLine +
                    "    " + eachError.Error);
            }
        }

        static string GetWorkspaceHeaderText(
            string wkPath,
            WorkspaceSyncIssues workspaceSyncIssues,
            bool hasMultipleOrganizations)
        {
            // Header shape is "<name> - <sync details>", where the count comes from GetIssuesCount
            // for the whole workspace rather than from one section.
            return GetWorkspaceHeaderName(wkPath, hasMultipleOrganizations) + " - " +
                GetWorkspaceSyncDetails(
                    workspaceSyncIssues.LastUpdateTimeUtc,
                    workspaceSyncIssues.GetIssuesCount());
        }

        static string GetMonitorIssueText(ErrorMessage monitorIssue)
        {
            return "- " + monitorIssue.Error;
        }

        static string GetOperationIssuesHeaderText(string operationText, int numIssues)
        {
            return "- " + operationText + " " +
                GetSyncIssuesDetails(numIssues);
        }
    }
}
