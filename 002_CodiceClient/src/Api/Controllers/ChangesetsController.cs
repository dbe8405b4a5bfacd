/*
 * Serves a repository's changesets over HTTP: listing with an optional query, fetching one by id,
 * reading an item's contents or history at a changeset, and diffing one changeset or a pair. Each
 * action decodes the repository name and delegates to the injected IBaseCommandsApi with a
 * resolver that every instance shares. Route constraints keep ids non-negative, and diffs require
 * a target id of at least 1.
 */
using Microsoft.AspNetCore.Mvc;

using System.Collections.Generic;

using Codice.Client.Api.Model;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/repos/{repName}/changesets")]
    public class ChangesetsController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public ChangesetsController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpGet]
        public ActionResult<List<ApiChangeset>> GetAllChangesets(
            [FromRoute] string repName, [FromQuery] string q = null)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // An empty query skips validation entirely; only a non-empty q is checked and can
            // produce a 400.
            if (string.IsNullOrEmpty(q))
                return mBaseCommands.GetAllChangesets(repName, mUnityOrgResolver) ??
                    new List<ApiChangeset>();

            string errorMessage;
            if (!QueryChecker.IsValid(q, out errorMessage))
                return ExceptionsBuilder.BuildBadRequestError(errorMessage);

            return mBaseCommands.GetAllChangesets(
                repName, q, mUnityOrgResolver) ?? new List<ApiChangeset>();
        }

        /// <summary>
        /// The long and min(0) constraints mean a non-numeric or negative id never reaches this
        /// action.
        /// </summary>
        [Route("{changesetId:long:min(0)}")]
        [HttpGet]
        public ApiChangeset Get(
            [FromRoute] string repName, [FromRoute]long changesetId)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            ApiChangeset changeset = mBaseCommands.GetChangeset(
                changesetId, repName, mUnityOrgResolver);

            // A missing changeset is signalled with an exception rather than a null body.
            if (changeset == null)
                throw new ChangesetNotFoundException(changesetId, repName);

            return changeset;
        }

        [Route("{changesetId:long:min(0)}/contents/{*path}")]
        [HttpGet]
        public ApiRevisionContent GetRevision(
            [FromRoute] string repName, [FromRoute]long changesetId, [FromRoute]string path)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // The catch-all path has no leading slash, so one is added: 'src/a.cs' becomes
            // '/src/a.cs', and an empty path gives the root '/'.
            ApiRevisionContent content = mBaseCommands.GetRevisionFromChangeset(
                "/" + path, changesetId, repName, mUnityOrgResolver);

            content.BuildContentsUri(HttpContext.Request);

            return content;
        }

        [Route("{changesetId:long:min(0)}/history/{*path}")]
        [HttpGet]
        public List<ApiRevisionHistory> GetRevisionHistory(
            [FromRoute] string repName, [FromRoute]long changesetId, [FromRoute]string path)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            List<ApiRevisionHistory> history = mBaseCommands.GetHistoryFromChangeset(
                "/" + path, changesetId, repName, mUnityOrgResolver);

            // Each entry's URIs are built from the current request before the list is returned.
            foreach (ApiRevisionHistory h in history)
                h.BuildUris(HttpContext.Request);

            return history;
        }

        /// <summary>
        /// Diff of a single changeset; min(1) excludes changeset 0.
        /// </summary>
        [Route("{changesetId:long:min(1)}/diff")]
        [HttpGet]
        public List<ApiDiff> GetDiff(
            [FromRoute] string repName, [FromRoute]long changesetId)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            return mBaseCommands.GetChangesetDiff(changesetId, repName, mUnityOrgResolver);
        }

        /// <summary>
        /// The URL lists the target first and the source second, while the call takes the source
        /// first, so '/changesets/10/diff/7' compares source 7 with target 10.
        /// </summary>
        [Route("{dstCsetId:long:min(1)}/diff/{srcCsetId:long:min(0)}")]
        [HttpGet]
        public List<ApiDiff> GetDiff(
            [FromRoute] string repName, [FromRoute]long dstCsetId, [FromRoute]long srcCsetId)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            return mBaseCommands.GetChangesetDiff(srcCsetId, dstCsetId, repName, mUnityOrgResolver);
        }

        /// <summary>
        /// Static, so it is read once for the controller type and shared by every request.
        /// </summary>
        static IUnityOrgResolver mUnityOrgResolver = CmConnection.Get().UnityOrgResolver;
    }
}
