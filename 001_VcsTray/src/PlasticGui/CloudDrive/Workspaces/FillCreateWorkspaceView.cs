using System;
using System.Collections.Generic;

using Codice.Client.Common.Threading;
using Codice.CM.Common;

namespace PlasticGui.CloudDrive.Workspaces
{
    /// <summary>
    /// Proposes the name of a new workspace: the one typed so far (or a default), with a
    /// number added when a workspace of that name exists already.
    /// </summary>
    public static class FillCreateWorkspaceView
    {
        public interface ICreateWorkspaceView
        {
            void WorkspaceNameRetrieved(string workspaceName);
        }

        public static void LoadWorkspaceName(
            string organization,
            string currentWorkspaceName,
            IPlasticAPI api,
            IProgressControls progressControls,
            ICreateWorkspaceView view)
        {
            string proposedName = string.IsNullOrEmpty(currentWorkspaceName) ?
                DEFAULT_WORKSPACE_NAME : currentWorkspaceName;

            string result = proposedName;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    result = GetNonExistingName(proposedName, api.GetAllWorkspacesArray());
                },
                () =>
                {
                    if (waiter.Exception != null)
                    {
                        progressControls.ShowError(
                            ExceptionsHandler.GetCorrectExceptionMessage(waiter.Exception));
                    }

                    view.WorkspaceNameRetrieved(result);
                });
        }

        /// <summary>
        /// "name", or else "name_2", "name_3" and so on, the first that no workspace has.
        /// </summary>
        static string GetNonExistingName(string name, WorkspaceInfo[] workspaces)
        {
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (workspaces != null)
            {
                foreach (WorkspaceInfo workspace in workspaces)
                    existingNames.Add(workspace.Name);
            }

            string result = name;
            for (int i = 2; existingNames.Contains(result); i++)
                result = name + "_" + i;

            return result;
        }

        const string DEFAULT_WORKSPACE_NAME = "Workspace";
    }
}
