/*
 * Starts a checkin, reports its status and creates shelvesets for a named workspace over HTTP.
 * Each action hands the workspace name and any request body straight to the injected
 * IBaseCommandsApi and returns its OperationStatus unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Codice.Client.Api.Model;
using Codice.Client.Api.Operations;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}")]
    public class CheckinController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public CheckinController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        /// <summary>
        /// Shares the 'checkin' path with the POST below: GET reads the status, and POST sends the
        /// checkin data.
        /// </summary>
        [Route("checkin")]
        [HttpGet]
        public OperationStatus GetCheckinStatus([FromRoute]string wkName)
        {
            return mBaseCommands.GetCheckinStatus(wkName);
        }

        [Route("checkin")]
        [HttpPost]
        public OperationStatus Checkin(
            [FromRoute]string wkName, [FromBody]CheckinData checkinData)
        {
            return mBaseCommands.Checkin(wkName, checkinData);
        }

        [Route("shelvesets")]
        [HttpPost]
        public OperationStatus CreateShelveset(
            [FromRoute] string wkName, [FromBody]ShelveCreateData shelveCreateData)
        {
            return mBaseCommands.CreateShelveset(wkName, shelveCreateData);
        }
    }
}
