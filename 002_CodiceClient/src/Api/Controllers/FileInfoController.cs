/*
 * Returns file information for a path inside a workspace by passing the workspace name and the
 * catch-all path to the injected IBaseCommandsApi. The path goes on as received, with no decoding
 * and no leading slash added.
 */
using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Model;

namespace Codice.Client.Api.Controllers
{
    [Route("api/v1/wkspaces/{wkName}/fileinfo")]
    public class FileInfoController : ControllerBase
    {
        protected IBaseCommandsApi mBaseCommands;

        public FileInfoController(IBaseCommandsApi baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        [Route("{*path}")]
        [HttpGet]
        public ApiFileInfo GetFileInfoStatus(
            [FromRoute] string wkName, [FromRoute] string path)
        {
            return mBaseCommands.GetFileInfo(wkName, path);
        }
    }
}
