/*
 * Lists and undoes a workspace's pending changes over HTTP, delegating both to the injected
 * IBaseCommandsApi. The optional types filter is parsed and validated before listing, and null
 * results from the commands become empty lists.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

using Codice.Client.Api.Model;
using Codice.Client.Common;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}/changes")]
    public class ChangesController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public ChangesController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpGet]
        public ActionResult<List<ApiChange>> Get(
            [FromRoute]string wkName, [FromQuery]string types = null)
        {
            string[] typesList;
            string errorMessage;
            // A bad type name ends the request with 400 before the commands are called.
            if (!TryGetTypesList(types, out typesList, out errorMessage))
            {
                return ExceptionsBuilder.BuildBadRequestError(errorMessage);
            }

            return mBaseCommands.GetPendingChanges(wkName, typesList) ??
                new List<ApiChange>();
        }

        [Route("")]
        [HttpDelete]
        public WorkspaceOperationResult Undo([FromRoute] string wkName, [FromBody] UndoChangesData data)
        {
            return new WorkspaceOperationResult
            {
                AffectedPaths = mBaseCommands.UndoPendingChanges(wkName, data) ??
                    new List<string>()
            };
        }

        private bool TryGetTypesList(string typesStr, out string[] types, out string errorMessage)
        {
            types = null;
            errorMessage = String.Empty;

            // A null or empty filter succeeds with types left null, so no type list is passed on.
            if (String.IsNullOrEmpty(typesStr))
                return true;

            // Only the whole string is trimmed and lowercased, so 'Added,Changed' becomes 'added'
            // and 'changed', while 'added, changed' keeps the space in ' changed'.
            types = typesStr.Trim().ToLower().
                Split(',', StringSplitOptions.None);

            // Stops at the first invalid entry and names it in the message.
            foreach (string type in types)
            {
                if (!ChangeTypesParser.IsValidField(type))
                {
                    errorMessage = String.Format("Invalid change type: {0}", type);
                    return false;
                }
            }
            return true;
        }
    }
}
