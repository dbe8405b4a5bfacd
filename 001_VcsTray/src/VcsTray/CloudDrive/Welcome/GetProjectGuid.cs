// CollaboratorsPanel asks GetProjectGuid for the project it adds collaborators to. A cloud project
// is a repository of type Project in the organization's server, as 003's TriggerManager resolves
// it.
using System;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticGui;

namespace VcsTray.CloudDrive.Welcome
{
    internal static class GetProjectGuid
    {
        /// <summary>
        /// The project's GUID as text, or an empty string when there is no project, it is not a
        /// project repository or the server cannot be asked.
        /// </summary>
        internal static string ForProject(string project, string organization)
        {
            if (string.IsNullOrEmpty(project) || string.IsNullOrEmpty(organization))
                return string.Empty;

            try
            {
                string server = Plastic.API.ResolveServerFromUserInput(organization);
                RepositoryInfo repInfo = Plastic.API.GetRepositoryInfo(server, project);

                if (repInfo == null || repInfo.Type != RepositoryType.Project)
                    return string.Empty;

                return repInfo.GUID.ToString();
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Cannot resolve the project '{0}' of '{1}': {2}",
                    project, organization, ex.Message);
                return string.Empty;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("GetProjectGuid");
    }
}
