using System;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticGui
{
    /// <summary>
    /// Checks what the user types for a new workspace: its name (not empty, not too long, none
    /// of the characters object names cannot hold, not taken by another workspace) and its path.
    /// Each check gives the message to show when it fails.
    /// </summary>
    public static class InputValidator
    {
        public static bool IsValidWorkspaceName(string workspaceName, ref string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(workspaceName))
            {
                errorMessage = "The workspace name cannot be empty.";
                return false;
            }

            if (workspaceName.Length > WORKSPACE_NAME_MAX_LENGTH)
            {
                errorMessage = string.Format(
                    "The workspace name cannot be longer than {0} characters.",
                    WORKSPACE_NAME_MAX_LENGTH);
                return false;
            }

            if (workspaceName.IndexOfAny(InvalidChars.ForObjectsNames) != -1)
            {
                errorMessage = "The workspace name cannot contain any of these characters: " +
                    "@ # / : \" ? ' or line breaks.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets errorMessage when a workspace of this name exists already, or, with a path
        /// given, when a workspace is at that path already.
        /// </summary>
        public static void CheckWorkspaceExists(
            string workspaceName, string workspacePath, ref string errorMessage)
        {
            WorkspaceInfo[] workspaces = CmConnection.Get().GetWorkspaceHandler().GetWorkspaceList();

            if (workspaces == null)
                return;

            foreach (WorkspaceInfo workspace in workspaces)
            {
                if (string.Equals(workspace.Name, workspaceName, StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage = string.Format(
                        "A workspace named '{0}' exists already.", workspaceName);
                    return;
                }

                if (workspacePath != null &&
                    PathHelper.IsSamePath(workspace.ClientPath, workspacePath))
                {
                    errorMessage = string.Format(
                        "The workspace '{0}' is at '{1}' already.", workspace.Name, workspacePath);
                    return;
                }
            }
        }

        public static bool IsValidWorkspacePath(string path, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                errorMessage = "The path cannot be empty.";
                return false;
            }

            if (!Path.IsPathRooted(path))
            {
                errorMessage = "The path must be a full path.";
                return false;
            }

            if (File.Exists(path))
            {
                errorMessage = string.Format("'{0}' is a file, not a directory.", path);
                return false;
            }

            return true;
        }

        const int WORKSPACE_NAME_MAX_LENGTH = 100;
    }
}
