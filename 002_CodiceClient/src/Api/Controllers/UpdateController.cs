/*
 * Drives workspace update, switch, partial configure, merge and shelveset application over HTTP
 * under one workspace route. A GET on either "switch" or "update" returns the same status from
 * GetUpdateStatus, so a client polls one status whichever operation it started. Switch checks
 * changeset targets before delegating, and Merge maps its result to 200 or 400 by the Success
 * flag.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Api.Operations;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}")]
    public class UpdateController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public UpdateController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        /// <summary>
        /// Both routes lead to this one action, so the status query ignores which operation was
        /// started.
        /// </summary>
        [Route("switch")]
        [Route("update")]
        [HttpGet]
        public OperationStatus GetUpdateStatus([FromRoute] string wkName)
        {
            return mBaseCommands.GetUpdateStatus(wkName);
        }

        [Route("update")]
        [HttpPost]
        public OperationStatus Update([FromRoute] string wkName)
        {
            return mBaseCommands.Update(wkName);
        }

        [Route("switch")]
        [HttpPost]
        [CheckForNullParameters]
        [ValidateModelState]
        public ActionResult<OperationStatus> Switch(
            [FromRoute] string wkName,
            [FromBody] SwitchTarget switchTarget)
        {
            // Only targets of type "changeset", matched exactly, are checked; a negative id from
            // GetTargetChangesetId gives 400 echoing the original Object text.
            if (switchTarget.ObjectType == "changeset")
            {
                long changesetId = switchTarget.GetTargetChangesetId();
                if (changesetId < 0)
                {
                    return ExceptionsBuilder.BuildBadRequestError(
                        "Incorrect changeset number: {0}", switchTarget.Object);
                }
            }

            return mBaseCommands.Switch(wkName, switchTarget, mUnityOrgResolver);
        }

        [HttpPost]
        [Route("partialconfigure")]
        [CheckForNullParameters]
        [ValidateModelState]
        public OperationStatus PartialConfigure(
            [FromRoute] string wkName,
            [FromBody] ApiPartialConfigureInfo info)
        {
            return mBaseCommands.PartialConfigure(wkName, info);
        }

        [Route("merge")]
        [HttpPost]
        [ValidateModelState]
        public ActionResult<MergeStatus> Merge(
            [FromRoute] string wkName,
            [FromBody] ApiMergeRequest source)
        {
            MergeResultStatus result = mBaseCommands.Merge(
                wkName, source.SourceSpec, mUnityOrgResolver);

            // The same MergeStatus body is returned in both cases; only the status code depends on
            // Success.
            MergeStatus mergeStatus = new MergeStatus(result);

            if (mergeStatus.Success)
                return Ok(mergeStatus);

            return BadRequest(mergeStatus);
        }

        /// <summary>
        /// The long:min(0) constraint keeps negative or non-numeric shelveset ids from matching
        /// this route.
        /// </summary>
        [Route("shelvesets/{shelvesetId:long:min(0)}")]
        [HttpPatch]
        [ValidateModelState]
        [CheckForNullParameters]
        public ApplyShelvesetOperationResult ApplyShelveset(
            [FromRoute] string wkName,
            [FromRoute] long shelvesetId)
        {
            return mBaseCommands.ApplyShelveset(wkName, shelvesetId);
        }

        /// <summary>
        /// Static, read once from CmConnection.Get() and shared by Switch and Merge across all
        /// instances.
        /// </summary>
        static IUnityOrgResolver mUnityOrgResolver = CmConnection.Get().UnityOrgResolver;
    }
}
