/*
 * Serves revisions of a repository by numeric id: Get returns revision data, and the blob endpoint
 * returns raw content. The blob action has the command layer download the content to a local file,
 * then streams that file back with a MIME type chosen from the revision type.
 */
using System.IO;

using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/repos/{repName}")]
    public class RevisionController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public RevisionController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        /// <summary>
        /// The long constraint means a non-numeric id does not match this route.
        /// </summary>
        [Route("revisions/{revId:long}")]
        [HttpGet]
        public ApiRevisionContent Get(
            [FromRoute] string repName,
            [FromRoute] long revId)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            return mBaseCommands.GetRevision(
                revId, repName, mUnityOrgResolver);
        }

        [Route("revisions/{revId:long}/blob")]
        [HttpGet]
        [DeleteResponseFile]
        public IActionResult GetRevisionContents(
            [FromRoute] string repName,
            [FromRoute] long revId)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            string downloadFilePath = null;
            EnumRevisionType revisionType;

            // The out parameter reports the revision type alongside the path; a null path means
            // the revision is not a file and gives 400.
            downloadFilePath = mBaseCommands.DownloadRevisionContentToFile(
                revId, repName, mUnityOrgResolver, out revisionType);

            if (downloadFilePath == null)
            {
                return ExceptionsBuilder.BuildBadRequestError(
                    "Revision {0} in repository {1} does not belong to a file.",
                    revId, repName);
            }

            // The file is opened as a read stream and returned with a download name taken from the
            // local file name.
            return File(
                System.IO.File.OpenRead(downloadFilePath),
                GetMimeType(revisionType),
                Path.GetFileName(downloadFilePath));
        }

        /// <summary>
        /// Only text files get "text/plain"; every other revision type is sent as
        /// "application/octet-stream".
        /// </summary>
        static string GetMimeType(EnumRevisionType revisionType)
        {
            return revisionType == EnumRevisionType.enTextFile ?
                "text/plain" : "application/octet-stream";
        }

        static IUnityOrgResolver mUnityOrgResolver = CmConnection.Get().UnityOrgResolver;
    }
}
