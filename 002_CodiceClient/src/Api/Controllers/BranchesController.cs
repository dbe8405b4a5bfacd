/*
 * Exposes a repository's branches over HTTP: listing and querying branches, reading a branch's
 * changesets, diff, item contents and item history, and creating, renaming and deleting branches.
 * Every action URL-decodes the repository name and then delegates to the injected
 * IBaseCommandsApi, passing a resolver that all instances share. Branch names arrive as catch-all
 * route segments without a leading slash, so the actions add one and strip trailing keywords such
 * as /changesets, /contents or /history to recover the full branch name. Route constraints and
 * Order values decide which action a URL reaches, and BranchUriSplitter separates a branch name
 * from the item path that follows a keyword.
 */
using Microsoft.AspNetCore.Mvc;

using System;
using System.Collections.Generic;

using Codice.Client.Api.Attributes;
using Codice.Client.Api.Model;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/repos/{repName}/branches")]
    public class BranchesController : ControllerBase
    {
        /// <summary>
        /// Set once by the constructor from dependency injection; every branch operation goes
        /// through it.
        /// </summary>
        protected IBaseCommandsApi mBaseCommands;

        public BranchesController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("")]
        [HttpGet]
        public ActionResult<List<ApiBranch>> GetAllBranches(
            [FromRoute] string repName, [FromQuery] string q = null)
        {
            // Each action decodes the repository name itself before any use, so 'my%20repo'
            // becomes 'my repo'.
            repName = System.Web.HttpUtility.UrlDecode(repName);

            string errorMessage;
            // The query is validated before use; an invalid one produces a 400 carrying the
            // checker's message.
            if (!QueryChecker.IsValid(q, out errorMessage))
            {
                return ExceptionsBuilder.BuildBadRequestError(errorMessage);
            }

            // Without a query the unfiltered overload is used; a null result from either overload
            // becomes an empty list, so the response is never null.
            if (q == null)
            {
                return mBaseCommands.GetAllBranches(repName, mUnityOrgResolver) ??
                    new List<ApiBranch>();
            }

            return mBaseCommands.GetAllBranches(repName, q, mUnityOrgResolver) ??
                new List<ApiBranch>();
        }

        /// <summary>
        /// The catch-all segment must end in /changesets, so a URL such as
        /// .../branches/main/task1/changesets reaches this action with branchName
        /// 'main/task1/changesets'.
        /// </summary>
        [Route("{*branchName:regex(/changesets$)}")]
        [HttpGet]
        public ActionResult<List<ApiChangeset>> GetBranchChangesets(
            [FromRoute] string repName, [FromRoute] string branchName, [FromQuery] string q = null)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // Drops the 11-character '/changesets' suffix and restores the leading slash:
            // 'main/task1/changesets' becomes '/main/task1'.
            string branch = "/" + branchName.
                Remove(branchName.Length - "/changesets".Length);

            string errorMessage;
            if (!QueryChecker.IsValid(q, out errorMessage))
            {
                return ExceptionsBuilder.BuildBadRequestError(errorMessage);
            }

            // Unlike GetAllBranches, q is passed even when null, so one overload serves both
            // filtered and unfiltered requests.
            return mBaseCommands.GetBranchChangesets(
                branch, repName, q, mUnityOrgResolver) ?? new List<ApiChangeset>();
        }

        [Route("{*branchName:regex(/diff$)}")]
        [HttpGet]
        public List<ApiDiff> GetBranchDiff(
            [FromRoute] string repName, [FromRoute] string branchName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // Same suffix removal with the 5-character '/diff': 'main/diff' becomes '/main'.
            string branch = "/" + branchName.Remove(branchName.Length - "/diff".Length);

            // The result is returned as is, without the null-to-empty substitution that the list
            // actions use.
            return mBaseCommands.GetBranchDiff(branch, repName, mUnityOrgResolver);
        }

        /// <summary>
        /// A catch-all with minlength(1) would also match these URLs, so Order settles it: the
        /// history routes (0, 1) are tried before the contents routes (2, 3), and those before the
        /// plain branch route (4).
        /// </summary>
        [Route("{*branchname:regex(^.*/contents/.*$)}", Order = 3)]
        [HttpGet]
        public ApiRevisionContent GetRevision(
            [FromRoute] string repName, [FromRoute]string branchName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // Splits at the first '/contents': 'main/task1/contents/src/a.cs' gives branch
            // '/main/task1' and path '/src/a.cs'.
            BranchUriSplitter bus = new BranchUriSplitter(branchName, "/contents");
            return DoGetRevision(repName, bus.BranchName, bus.Path, mUnityOrgResolver);
        }

        [Route("{*branchname:regex(^.*/contents$)}", Order = 2)]
        [HttpGet]
        public ActionResult<ApiRevisionContent> GetRootRevision(
            [FromRoute] string repName, [FromRoute]string branchName,
            [FromQuery] string item)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // With no item the branch root is read; a relative path is rejected with 400, so the
            // item path always starts with '/'.
            if (String.IsNullOrEmpty(item))
                item = "/";

            if (!item.StartsWith("/"))
                return ExceptionsBuilder.BuildBadRequestError("Item path must be absolute.");

            // GetBranchNameRemovingSuffix cuts at the first '/contents', so 'main/contents' yields
            // '/main'.
            return DoGetRevision(repName, GetBranchNameRemovingSuffix(branchName,
                "/contents"), item, mUnityOrgResolver);
        }

        /// <summary>
        /// Root history takes the item from the query string rather than the URL, defaulting to
        /// '/'.
        /// </summary>
        [Route("{*branchname:regex(^.*/history$)}", Order = 0)]
        [HttpGet]
        public ActionResult<List<ApiRevisionHistory>> GetRootRevisionHistory(
            [FromRoute] string repName,
            [FromRoute]string branchName, [FromQuery] string item)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            if (String.IsNullOrEmpty(item))
                item = "/";

            if (!item.StartsWith("/"))
                return ExceptionsBuilder.BuildBadRequestError("Item path must be absolute.");

            return DoGetRevisionHistory(repName, GetBranchNameRemovingSuffix(branchName,
                "/history"), item);
        }

        [Route("{*branchname:regex(^.*/history/.*$)}", Order = 1)]
        [HttpGet]
        public List<ApiRevisionHistory> GetRevisionHistory(
            [FromRoute] string repName, [FromRoute]string branchName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // Everything after the first '/history' is the item path, so 'main/history/src' gives
            // branch '/main' and path '/src'.
            BranchUriSplitter bus = new BranchUriSplitter(branchName, "/history");
            return DoGetRevisionHistory(repName, bus.BranchName, bus.Path);
        }

        /// <summary>
        /// Lowest-priority route: any remaining non-empty branch path, such as 'main/task1', is
        /// read as branch '/main/task1'.
        /// </summary>
        [Route("{*branchName:minlength(1)}", Order = 4)]
        [HttpGet]
        public ApiBranch GetSingleBranch(
            [FromRoute] string repName, [FromRoute]string branchName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            return GetBranchInfo("/" + branchName, repName, mUnityOrgResolver);
        }

        [Route("")]
        [HttpPost]
        [CheckForNullParameters]
        [ValidateModelState]
        public ActionResult<ApiBranch> Create([FromRoute]string repName, [FromBody]ApiNewBranch newBranch)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // Only changeset origins are checked here; a negative id from GetOriginChangesetId is
            // treated as an incorrect changeset number and answered with 400 before any branch is
            // created.
            if (newBranch.OriginType == "changeset")
            {
                long changesetId = newBranch.GetOriginChangesetId();
                if (changesetId < 0)
                {
                    return ExceptionsBuilder.BuildBadRequestError(
                        "Incorrect changeset number: {0}", newBranch.Origin);
                }
            }

            ApiBranch branchCreated = mBaseCommands.CreateBranch(
                newBranch, repName, mUnityOrgResolver);
            // A null result from CreateBranch is reported as a server error naming the branch, the
            // origin type, the origin and the repository.
            if (branchCreated != null)
                return branchCreated;

            return ExceptionsBuilder.BuildServerError(
                "Unable to create branch '{0}' from {1} {2} in repository {3}.",
                    newBranch.Name, newBranch.OriginType, newBranch.Origin, repName);
        }

        [Route("{*branchName:minlength(1)}")]
        [HttpPatch]
        [CheckForNullParameters]
        [ValidateModelState]
        public ActionResult<ApiBranch> Rename(
            [FromRoute]string repName,
            [FromRoute]string branchName,
            [FromBody]ApiBranch newBranchData)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // The existing branch is fetched first, so its stored full name, not the URL text, is
            // the one compared and renamed.
            ApiBranch branchInfo = GetBranchInfo("/" + branchName, repName, mUnityOrgResolver);

            // Renaming may change only the last name component: '/main/task1' to '/main/task2'
            // passes because both parents are '/main', while '/main/task1' to '/main/sub/task1'
            // gets a 400.
            if (GetBranchParent(branchInfo.Name) != GetBranchParent(newBranchData.Name))
            {
                return ExceptionsBuilder.BuildBadRequestError(
                    "Branch hierarchy of branch '{0}' cannot be altered ({1}).",
                        branchInfo.Name, newBranchData.Name);
            }

            ApiBranch renamedBranch = mBaseCommands.RenameBranch(
                branchInfo.Name, newBranchData.Name, repName, mUnityOrgResolver);
            // A null rename result is answered with 404, not a server error.
            if (renamedBranch != null)
                return renamedBranch;

            return ExceptionsBuilder.BuildNotFoundError(
                "Unable to rename branch '{0}' to '{1}' in repository '{2}'",
                branchInfo.Name, newBranchData.Name, repName);
        }

        [Route("{*branchName:minlength(1)}")]
        [HttpDelete]
        public IActionResult Delete([FromRoute]string repName, [FromRoute]string branchName)
        {
            repName = System.Web.HttpUtility.UrlDecode(repName);

            // The ApiBranch returned by the lookup is what DeleteBranch receives; on return the
            // action answers 204 No Content.
            ApiBranch branchInfo = GetBranchInfo("/" + branchName, repName, mUnityOrgResolver);
            mBaseCommands.DeleteBranch(branchInfo);

            return NoContent();
        }

        private List<ApiRevisionHistory> DoGetRevisionHistory(
            string repName, string branchName, string itemPath)
        {
            // Each entry's URIs are built from the current HttpContext request before the list is
            // returned.
            List<ApiRevisionHistory> histories =  mBaseCommands.GetHistoryFromBranch(
                itemPath, branchName, repName, mUnityOrgResolver);

            foreach (ApiRevisionHistory history in histories)
                history.BuildUris(HttpContext.Request);

            return histories;
        }

        private ApiRevisionContent DoGetRevision(
            string repName, string branchName, string itemPath, IUnityOrgResolver unityOrgResolver)
        {
            ApiRevisionContent content = mBaseCommands.GetRevisionFromBranch(
            itemPath, branchName, repName, unityOrgResolver);

            // The content URI is built from the current request, so this helper depends on being
            // called inside an action.
            content.BuildContentsUri(HttpContext.Request);

            return content;
        }

        private string GetBranchNameRemovingSuffix(string branchName, string expectedSuffix)
        {
            // Expects the suffix to be present; the text before its first occurrence becomes the
            // branch name, with a leading slash added.
            int pathIndex = branchName.IndexOf(expectedSuffix);

            return "/" + branchName.Remove(pathIndex);
        }

        private string GetBranchParent(string fullBranchName)
        {
            // Null or empty names have no parent.
            if (string.IsNullOrEmpty(fullBranchName))
                return string.Empty;

            // The parent is everything before the last '/': '/main/task1' gives '/main', while
            // '/main' and a name with no '/' both give ''.
            int index = fullBranchName.LastIndexOf("/");

            if (index < 0)
                return string.Empty;

            return fullBranchName.Remove(index);
        }

        private ApiBranch GetBranchInfo(
            string fullBranchName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            return mBaseCommands.GetBranch(fullBranchName, repName, unityOrgResolver);
        }

        /// <summary>
        /// Static, so it is read from CmConnection once for the controller type and shared by every
        /// request; each action passes it to the commands.
        /// </summary>
        static IUnityOrgResolver mUnityOrgResolver = CmConnection.Get().UnityOrgResolver;
    }

    /// <summary>
    /// Splits a catch-all branch segment into a branch name and the item path that follows a
    /// keyword such as '/contents' or '/history'.
    /// </summary>
    class BranchUriSplitter
    {
        internal string BranchName { get { return mBranchName; } }
        internal string Path { get { return mPath; } }

        internal BranchUriSplitter(string uriBranchName, string separator)
        {
            // The separator is expected to be in the text; the split happens at its first
            // occurrence.
            int pathIndex = uriBranchName.IndexOf(separator);

            mBranchName = "/" + uriBranchName.Remove(pathIndex);

            // When nothing precedes the separator, as in '/contents/a.txt', the name would be just
            // '/', so the default branch '/main' is used instead.
            if (mBranchName == "/")
                mBranchName = DEFAULT_BRANCH;

            // The path keeps the slash after the separator: '/contents/a.txt' yields '/a.txt'.
            mPath = uriBranchName.Substring(pathIndex + separator.Length);
        }

        string mBranchName;
        string mPath;

        const string DEFAULT_BRANCH = "/main";
    }
}
