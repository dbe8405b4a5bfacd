/*
 * Exposes label operations for one repository over HTTP: listing with an optional query, lookup by
 * name, file content and history at a labeled revision, creation, rename and removal. Every action
 * first URL-decodes the repository name from the route, then delegates to the injected
 * base-commands object, passing the static organization resolver shared by all requests. Rename
 * and Remove look the label up first and answer 404 when it is missing, so the mutating call only
 * receives a label object that was found. QueryChecker screens the free-form query string before
 * it reaches the command layer.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/repos/{repName}/labels")]
    public class LabelsController : ControllerBase
    {
        /// <summary>
        /// Injected through the constructor and used by every action to reach the command layer.
        /// </summary>
        protected IBaseCommandsApi mBaseCommands;

        public LabelsController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpGet]
        public ActionResult<List<ApiLabel>> GetAllLabels(
            [FromRoute] string repName,
            [FromQuery] string q = null)
        {
            // Decoding turns an encoded name such as "my%20repo" into "my repo" before it is used
            // for lookups; only the repository name is decoded here, not the label name.
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // A null or empty query skips validation and uses the unfiltered overload.
            if (string.IsNullOrEmpty(q))
                return mBaseCommands.GetAllLabels(repName, mUnityOrgResolver);

            string message;
            // For example, q = "find label" fails and is answered with 400 and the message
            // "Invalid query format: find label".
            if (!QueryChecker.IsValid(q, out message))
                return ExceptionsBuilder.BuildBadRequestError(message);

            // A null result from the filtered call becomes an empty list, so the client receives
            // [] rather than an empty body.
            return mBaseCommands.GetAllLabels(repName, q, mUnityOrgResolver)
                ?? new List<ApiLabel>();
        }

        [Route("{labelName}")]
        [HttpGet]
        public ActionResult<ApiLabel> Get(
            [FromRoute] string repName,
            [FromRoute] string labelName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            ApiLabel label = mBaseCommands.GetLabel(
                labelName, repName, mUnityOrgResolver);

            // A null label from the command layer is treated as not found and answered with 404.
            if (label != null)
                return label;

            return ExceptionsBuilder.BuildNotFoundError(
                "Label '{0}' not found in repository '{1}'.", labelName, repName);
        }

        /// <summary>
        /// The catch-all segment takes the rest of the URL including slashes, so
        /// ".../contents/src/main.cs" gives path "src/main.cs".
        /// </summary>
        [Route("{labelName}/contents/{*path}")]
        [HttpGet]
        public ApiRevisionContent GetRevision(
            [FromRoute] string repName,
            [FromRoute] string labelName,
            [FromRoute] string path)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // Prefixing "/" turns the relative route path into a rooted repository path, e.g.
            // "src/main.cs" becomes "/src/main.cs".
            ApiRevisionContent revisionContent = mBaseCommands.GetRevisionFromLabel(
                "/" + path, labelName, repName, mUnityOrgResolver);

            // The current request is passed so the contents URI can be built from it before the
            // result is returned.
            revisionContent.BuildContentsUri(HttpContext.Request);

            return revisionContent;
        }

        [Route("{labelName}/history/{*path}")]
        [HttpGet]
        public List<ApiRevisionHistory> GetRevisionHistory(
            [FromRoute] string repName,
            [FromRoute] string labelName,
            [FromRoute] string path)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            List<ApiRevisionHistory> revisionHistories = mBaseCommands
               .GetHistoryFromLabel("/" + path, labelName, repName, mUnityOrgResolver);

            // Each history entry gets its URIs built from the current request, the same way as the
            // single-revision endpoint.
            foreach (ApiRevisionHistory revisionHistory in revisionHistories)
                revisionHistory.BuildUris(HttpContext.Request);

            return revisionHistories;
        }

        [Route("")]
        [HttpPost]
        [CheckForNullParameters]
        [ValidateModelState]
        public ActionResult<ApiLabel> Create(
            [FromRoute] string repName,
            [FromBody] ApiNewLabel label)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            ApiLabel createdLabel =
                mBaseCommands.CreateLabel(label, repName, mUnityOrgResolver);

            // A null result is reported as a server error naming the label, its changeset and the
            // repository.
            if (createdLabel != null)
                return createdLabel;

            return ExceptionsBuilder.BuildServerError(
                "Unable to create label '{0}' on changeset {1} in repository {2}.",
                label.Name, label.Changeset, repName);
        }

        [Route("{labelName}")]
        [HttpPatch]
        [CheckForNullParameters]
        [ValidateModelState]
        public ActionResult<ApiLabel> Rename(
            [FromRoute] string repName,
            [FromRoute] string labelName,
            [FromBody] ApiLabel renamedLabel)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // The lookup comes first so a missing label gives 404; RenameLabel then takes the
            // found object plus only the new name from the body.
            ApiLabel label = mBaseCommands.GetLabel(
                labelName, repName, mUnityOrgResolver);

            if (label == null)
            {
                return ExceptionsBuilder.BuildNotFoundError(
                    "Label '{0}' not found in repository '{1}'.", labelName, repName);
            }

            ApiLabel updatedLabel = mBaseCommands
                .RenameLabel(label, renamedLabel.Name);

            // A null result from the rename is reported as a server error with the old and new
            // names.
            if (updatedLabel != null)
                return updatedLabel;

            return ExceptionsBuilder.BuildServerError(
                "Unable to rename label '{0}' to '{1}' in repository {2}.",
                labelName, renamedLabel.Name, repName);
        }

        [Route("{labelName}")]
        [HttpDelete]
        public IActionResult Remove(
            [FromRoute] string repName,
            [FromRoute] string labelName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            ApiLabel label = mBaseCommands.GetLabel(
                labelName, repName, mUnityOrgResolver);

            if (label == null)
            {
                return ExceptionsBuilder.BuildNotFoundError(
                    "Label '{0}' not found in repository '{1}'.", labelName, repName);
            }

            // The result of the removal is not inspected; a found label always leads to 204.
            mBaseCommands.RemoveLabel(label);

            return NoContent();
        }

        /// <summary>
        /// Static, so it is read from CmConnection.Get() once when the type is initialized and then
        /// shared by all controller instances.
        /// </summary>
        static IUnityOrgResolver mUnityOrgResolver = CmConnection.Get().UnityOrgResolver;
    }

    /// <summary>
    /// Screens the optional label query; an empty query is valid, and on failure the out message
    /// says why.
    /// </summary>
    internal static class QueryChecker
    {
        internal static bool IsValid(string query, out string message)
        {
            // Set first so the out parameter holds an empty string on every success path.
            message = string.Empty;

            if (string.IsNullOrEmpty(query))
                return true;

            // Trimming before the checks means " find label" is caught the same as "find label".
            query = query.Trim();

            if (HasInvalidQueryStart(query))
            {
                message = string.Format("Invalid query format: {0}", query);
                return false;
            }

            if (IsRepositoryKeywordPresent(query))
            {
                message = string.Format("Query cannot affect the target repository");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive prefix test: "Where name = 'x'" or "FIND label" both return true.
        /// </summary>
        static bool HasInvalidQueryStart(string query)
        {
            string lowerQuery = query.ToLowerInvariant();
            return lowerQuery.StartsWith("find") || lowerQuery.StartsWith("where");
        }

        /// <summary>
        /// This test ignores case and needs a leading space, so "on repository" at the very
        /// start of the query does not match.
        /// </summary>
        static bool IsRepositoryKeywordPresent(string query)
        {
            string lowerQuery = query.ToLowerInvariant();
            // For example, "name = 'x' on repository 'r'" returns true and the query is rejected.
            return lowerQuery.Contains(" on repository")
                || lowerQuery.Contains(" on repositories");
        }
    }
}
