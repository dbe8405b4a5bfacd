/*
 * Restores a deleted item in a workspace from the revision spec and path given in the request
 * body, returning the affected paths. Unlike the other controllers, the organization resolver is
 * fetched from CmConnection on each call rather than held in a static field.
 */
using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}/undelete")]
    public class UndeleteController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public UndeleteController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpPost]
        [CheckForNullParameters]
        [ValidateModelState]
        public WorkspaceOperationResult Undelete(
            [FromRoute] string wkName,
            [FromBody] UndeleteData data)
        {
            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.Undelete(
                    wkName, data.RevSpec, data.Path, CmConnection.Get().UnityOrgResolver)
            };
        }
    }
}
