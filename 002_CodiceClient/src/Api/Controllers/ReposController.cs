/*
 * Exposes repository listing, lookup, creation, rename and removal over HTTP, delegating each to
 * the injected base-commands object. Route repository names are URL-decoded before use. Creation
 * chooses between two CreateRepository overloads depending on whether the body names a server, and
 * a static organization resolver is shared by all actions.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/repos")]
    public class ReposController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public ReposController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [HttpGet]
        [Route("")]
        public List<ApiRepository> Get()
        {
            return mBaseCommands.GetAllRepositories();
        }

        [HttpGet]
        [Route("{repName}")]
        public ApiRepository Get([FromRoute] string repName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            return mBaseCommands.GetRepository(repName, mUnityOrgResolver);
        }

        [HttpPost]
        [Route("")]
        [ValidateModelState]
        [CheckForNullParameters]
        public ActionResult<ApiRepository> Create([FromBody]ApiRepository inputData)
        {
            // A null result means creation failed and is answered with a server error.
            ApiRepository createdRepository = DoCreateRepository(
                inputData, mUnityOrgResolver);

            if (createdRepository != null)
                return createdRepository;

            // With Name "r" and Server "srv" the message becomes "Unable to create repository r on
            // server srv"; without a server the suffix is left out.
            string message = "Unable to create repository {0}";

            if (!string.IsNullOrEmpty(inputData.Server))
                message += " on server " + inputData.Server;

            return ExceptionsBuilder.BuildServerError(message, inputData.Name);
        }

        [HttpPut]
        [Route("{oldName}")]
        [ValidateModelState]
        [CheckForNullParameters]
        public ActionResult<ApiRepository> Rename(
            [FromRoute] string oldName, [FromBody] ApiRepository repository)
        {
            oldName = System.Web.HttpUtility.UrlDecode(oldName);

            // The old name comes from the decoded route, the new name from the body; a null result
            // becomes a server error.
            ApiRepository renamedRepository = mBaseCommands.RenameRepository(
                oldName, repository.Name, mUnityOrgResolver);

            if (renamedRepository == null)
            {
                return ExceptionsBuilder.BuildServerError(
                    "Unable to rename repository '{0}' to '{1}'",
                    oldName, repository.Name);
            }

            return renamedRepository;
        }

        [HttpDelete]
        [Route("{repName}")]
        public IActionResult Remove([FromRoute] string repName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // The repository is looked up first and then removed by the name the lookup returns,
            // not the raw route value.
            ApiRepository repository = mBaseCommands.GetRepository(repName, mUnityOrgResolver);

            mBaseCommands.RemoveRepository(repository.Name, mUnityOrgResolver);

            return NoContent();
        }

        /// <summary>
        /// Without a server, creates through the resolver overload; otherwise the server text is
        /// resolved and the repository is created on that server.
        /// </summary>
        ApiRepository DoCreateRepository(
            ApiRepository inputData, IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(inputData.Server))
                return mBaseCommands.CreateRepository(inputData.Name, unityOrgResolver);

            // Writing back into inputData means a failure message in Create reports the resolved
            // server, not the raw input.
            inputData.Server = ResolveServer.FromUserInput(
                inputData.Server, unityOrgResolver);

            return mBaseCommands.CreateRepository(inputData.Name, inputData.Server);
        }

        static IUnityOrgResolver mUnityOrgResolver = CmConnection.Get().UnityOrgResolver;
    }
}
