/*
 * Reverts a workspace path to the changeset given in the request body and returns the affected
 * paths. The minlength(1) route constraint means requests without a path do not match this action.
 */
using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Model;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}/revert/{*path:minlength(1)}")]
    public class RevertController : ControllerBase
    {
        readonly IBaseCommandsApi mBaseCommands;

        public RevertController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpPut]
        public WorkspaceOperationResult Revert(
            [FromRoute] string wkName,
            [FromRoute] string path,
            [FromBody] ApiRevert revertInfo)
        {
            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.Revert(
                    wkName, path, revertInfo.Changeset)
            };
        }
    }
}
