using System;

namespace VcsTray.CloudDrive
{
    /// <summary>
    /// Links that open the cloud drive, as the operating system passes them to the program:
    /// "alvolia://open" opens the drive folder, and "alvolia://open/organization/workspace"
    /// opens the folder of that workspace.
    /// </summary>
    internal static class CloudDriveLink
    {
        internal class Workspace
        {
            internal readonly string OrganizationName;
            internal readonly string WorkspaceName;

            internal Workspace(string organizationName, string workspaceName)
            {
                OrganizationName = organizationName;
                WorkspaceName = workspaceName;
            }
        }

        internal static bool IsOpenLink(string arg)
        {
            return arg != null && arg.StartsWith(OPEN_LINK, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null for a link that names no workspace, or that is not an open link.
        /// </summary>
        internal static Workspace GetWorkspace(string link)
        {
            if (!IsOpenLink(link))
                return null;

            string[] parts = link.Substring(OPEN_LINK.Length).Split(
                new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
                return null;

            return new Workspace(
                Uri.UnescapeDataString(parts[0]),
                Uri.UnescapeDataString(parts[1]));
        }

        const string OPEN_LINK = "alvolia://open";
    }
}
