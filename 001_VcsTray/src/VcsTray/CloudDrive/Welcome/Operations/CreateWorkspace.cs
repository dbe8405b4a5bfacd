/*
 * Creates a cloud workspace on a given cloud server through a ThreadWaiter, in steps: validate the
 * name, check that it does not already exist, create it, optionally save client configuration,
 * link it to a target repository branch, and share it with collaborators. The work delegate writes
 * the current step text and an error message into shared locals; the third delegate shows the step
 * text as progress, and the completion delegate reports the result. Exceptions go to
 * INotify.Error, while validation and existence failures are shown through
 * progressControls.ShowError instead.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;

using PlasticGui;
using PlasticGui.Configuration.CloudEdition;

namespace VcsTray.CloudDrive.Welcome.Operations
{
    internal static class CreateWorkspace
    {
        /// <summary>
        /// Immutable input for Run; TargetRepository and TargetBranch may be null, but
        /// Collaborators must be a list, because HasCollaborators reads its Count.
        /// </summary>
        internal class Data
        {
            internal readonly string User;
            internal readonly string CloudServer;
            internal readonly string ProjectName;
            internal readonly string WorkspaceName;
            internal readonly RepositoryInfo TargetRepository;
            internal readonly BranchInfo TargetBranch;
            internal readonly List<SEID> Collaborators;

            internal Data(
                string user,
                string cloudServer,
                string projectName,
                string workspaceName,
                RepositoryInfo targetRepository,
                BranchInfo targetBranch,
                List<SEID> collaborators)
            {
                User = user;
                CloudServer = cloudServer;
                ProjectName = projectName;
                WorkspaceName = workspaceName;
                TargetRepository = targetRepository;
                TargetBranch = targetBranch;
                Collaborators = collaborators;
            }

            /// <summary>
            /// A connection is made only when both the repository and the branch are set; if only
            /// one is set, no link is created.
            /// </summary>
            internal bool HasTargetForConnection()
            {
                return TargetRepository != null
                    && TargetBranch != null;
            }

            internal bool HasCollaborators()
            {
                return Collaborators.Count > 0;
            }
        }

        internal interface INotify
        {
            void Success();

            void Error(string message);
        }

        internal static void Run(
            Data data,
            CmConnection cmConnection,
            ISaveConfiguration saveConfiguration,
            IProgressControls progressControls,
            INotify notify)
        {
            TrackFeatureUseEvent.For(
                GetCloudOrganization.FromUserAndOrganization(data.User, data.CloudServer),
                "create workspace");

            // Shared with the progress delegate passed last to Execute; the work delegate replaces
            // it before each step so the displayed text follows the current step.
            string currentProgressStep = PlasticLocalization.GetString(
                PlasticLocalization.Name.VcsTrayCreateCloudWorkspaceStepStart);

            progressControls.ShowProgress(currentProgressStep);

            // Set only by validation steps inside the work delegate; a non-empty value at
            // completion means the workspace was not created.
            string errorMessage = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    // On an invalid name, errorMessage is filled by the validator and the delegate
                    // stops before any remote call.
                    if (!InputValidator.IsValidWorkspaceName(
                        data.WorkspaceName, ref errorMessage))
                        return;

                    currentProgressStep = PlasticLocalization.GetString(
                        PlasticLocalization.Name.VcsTrayCreateCloudWorkspaceStepCheckExistsAlready);

                    // Reports through errorMessage instead of a return value, so the emptiness
                    // check below decides whether to continue, and a found message is wrapped as a
                    // workspace creation error.
                    InputValidator.CheckWorkspaceExists(data.WorkspaceName, null, ref errorMessage);

                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = CloudProjectActions.CreateWorkspaceError(errorMessage);
                        return;
                    }

                    currentProgressStep = PlasticLocalization.GetString(
                        PlasticLocalization.Name.VcsTrayCreateCloudWorkspaceStepCreating,
                        data.WorkspaceName);

                    ICloudWorkspaceHandler cloudWorkspaceHandler =
                        cmConnection.GetCloudWorkspaceHandler(data.CloudServer);

                    string workspaceName = data.WorkspaceName;

                    // For a server given as a genesis organization id with a project name, the
                    // workspace name is qualified with the project; otherwise the plain workspace
                    // name is used.
                    if (CloudServer.IsGenesisOrgId(data.CloudServer) &&
                        !string.IsNullOrEmpty(data.ProjectName))
                    {
                        workspaceName = CloudProjectRepository.BuildFullyQualifiedName(
                            data.ProjectName, data.WorkspaceName);
                    }

                    // The returned id is the handle for both the connection and the sharing steps
                    // below.
                    RepId createdWorkspaceRepId = cloudWorkspaceHandler.CreateWorkspace(workspaceName);

                    // saveConfiguration is optional; when it is null, the client configuration
                    // file is not written.
                    if (saveConfiguration != null)
                        saveConfiguration.WriteToClientConf(data.CloudServer, data.User);

                    if (data.HasTargetForConnection())
                    {
                        currentProgressStep = PlasticLocalization.GetString(
                            PlasticLocalization.Name.VcsTrayCreateCloudWorkspaceStepLinking);

                        // Links the new workspace at its root path "/" to the target branch,
                        // passing the branch id cast to int.
                        cloudWorkspaceHandler.CreateBelbenexConnection(
                            createdWorkspaceRepId,
                            data.TargetRepository.Name,
                            "/",
                            data.TargetRepository.Server,
                            data.TargetRepository.Id,
                            (int)data.TargetBranch.Id,
                            BelbenexConnectionTargetType.Branch);
                    }

                    // Ending here with no error message makes the completion delegate report
                    // success, so sharing is simply skipped.
                    if (!data.HasCollaborators())
                        return;

                    currentProgressStep = PlasticLocalization.GetString(
                        PlasticLocalization.Name.VcsTrayCreateCloudWorkspaceStepSharing);

                    cloudWorkspaceHandler.ShareWorkspace(
                        createdWorkspaceRepId, string.Empty, data.Collaborators, null);
                },
                () =>
                {
                    progressControls.HideProgress();

                    // Exceptions are checked before errorMessage, so a failure thrown after a
                    // validation message was set is still reported through notify.Error.
                    if (waiter.Exception != null)
                    {
                        notify.Error(ExceptionsHandler.GetCorrectExceptionMessage(
                            waiter.Exception));
                        return;
                    }

                    // Validation messages stay in the panel through ShowError, and notify.Success
                    // is not called.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        progressControls.ShowError(errorMessage);
                        return;
                    }

                    notify.Success();
                },
                () =>
                {
                    progressControls.ShowProgress(currentProgressStep);
                });
        }
    }
}
