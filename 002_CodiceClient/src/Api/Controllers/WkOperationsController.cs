/*
 * Runs add, checkout, move and remove on a workspace path, selected by HTTP verb on one route:
 * POST adds, PUT checks out, PATCH moves and DELETE removes. Each action wraps the paths returned
 * by the command layer in a WorkspaceOperationResult. The path comes from a catch-all segment that
 * must be at least one character long.
 */
using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Commands;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}/content/{*path:minlength(1)}")]
    public class WkOperationsController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public WkOperationsController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpPost]
        public WorkspaceOperationResult Add(
            [FromRoute] string wkName,
            [FromRoute] string path,
            [FromBody] AddRequestOptions options)
        {
            // The body is optional for add; a missing body falls back to a default options object.
            AddRequestOptions requestOptions = options ?? new AddRequestOptions();

            // Only four flags come from the request; the rest are fixed here: platform path
            // checking and private-path search on, the under-xlink check not skipped, and no file
            // types file.
            AddOptions addOptions = new AddOptions()
            {
                AddPrivateParents = requestOptions.AddPrivateParents,
                CheckoutParent = requestOptions.CheckoutParent,
                Recurse = requestOptions.Recurse,
                FileTypesFile = null,
                NeedCheckPlatformPath = true,
                SkipUnderModifiableXlinkCheck = false,
                IgnoreFailed = requestOptions.IgnoreFailed,
                SearchForPrivatePaths = true,
            };

            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.Add(
                    wkName, path, addOptions)
            };
        }

        [Route("")]
        [HttpPut]
        public WorkspaceOperationResult Checkout(
            [FromRoute] string wkName,
            [FromRoute] string path)
        {
            // Checkout takes no body; only the workspace name and path are passed on.
            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.Checkout(
                    wkName, path)
            };
        }

        [Route("")]
        [HttpPatch]
        [ValidateModelState]
        [CheckForNullParameters]
        public WorkspaceOperationResult Move(
            [FromRoute] string wkName,
            [FromRoute] string path,
            [FromBody] MoveItemDestination moveDestination)
        {
            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.Move(
                    wkName, path, moveDestination.Destination)
            };
        }

        [Route("")]
        [HttpDelete]
        public WorkspaceOperationResult Remove(
            [FromRoute] string wkName,
            [FromRoute] string path)
        {
            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.Remove(
                    wkName, path)
            };
        }
    }
}
