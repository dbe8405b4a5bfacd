/*
 * Lists the organizations of a response and loads the projects of one organization for the GUI.
 * LoadProjects shows progress, then runs the server lookup and the repository fetch (deleted ones
 * filtered out) on a thread waiter. Its completion step hides the progress and hands the listener
 * either the projects or, after an error, an empty list. GetProjects reduces repository names to
 * distinct project names.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;

namespace PlasticGui.CloudDrive.Workspaces
{
    /// <summary>
    /// The organizations a user can put a cloud-drive workspace in, and the projects of one of
    /// them: the prefixes of its repositories' names ("project/repository").
    /// </summary>
    public static class FillOrganizationsAndProjects
    {
        public interface INotify
        {
            void OrganizationsRetrieved(List<string> organizations);
            void ProjectsRetrieved(List<string> projects);
        }

        /// <summary>
        /// The organizations of the response as the cloud servers that name them ("org@cloud"),
        /// in name order.
        /// </summary>
        public static List<string> GetOrganizations(
            IPlasticAPI api, OrganizationsResponse organizationsResponse)
        {
            // The server names are copied into a new list, so sorting it leaves the response's own
            // list in its order.
            List<string> result = new List<string>(organizationsResponse.CloudServers);
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        public static void LoadProjects(
            string organization,
            IPlasticAPI api,
            IProgressControls progressControls,
            INotify notify)
        {
            progressControls.ShowProgress(
                PlasticLocalization.GetString(PlasticLocalization.Name.CheckingUserRepositories));

            // Only the background step assigns this. The completion step reads it only when no
            // exception was raised.
            List<string> projects = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    string server = api.ResolveServerFromUserInput(organization);
                    projects = GetProjects(api.GetAllRepositories(server, true));
                },
                () =>
                {
                    // Hidden before either outcome, so the indicator does not stay up after an
                    // error.
                    progressControls.HideProgress();

                    if (waiter.Exception != null)
                    {
                        progressControls.ShowError(
                            ExceptionsHandler.GetCorrectExceptionMessage(waiter.Exception));
                        // The listener still gets an answer on failure, and an empty one, rather
                        // than null.
                        notify.ProjectsRetrieved(new List<string>());
                        return;
                    }

                    notify.ProjectsRetrieved(projects);
                });
        }

        static List<string> GetProjects(IList<RepositoryInfo> repositories)
        {
            // Case-insensitive and sorted: projects "Game" and "game" count as one, and the first
            // one seen is kept. The list comes out in case-insensitive order.
            SortedSet<string> result = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (RepositoryInfo repository in repositories)
            {
                string project = CloudProjectRepository.GetProjectName(repository.Name);

                // Repositories whose name yields no project are skipped.
                if (!string.IsNullOrEmpty(project))
                    result.Add(project);
            }

            return new List<string>(result);
        }
    }
}
