/*
 * Acts only on a FileStreamResult whose stream is a FileStream, since only that exposes a file
 * name to delete; any other result leaves the filter without effect.
 */
using System.IO;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Codice.LogWrapper;

namespace Codice.Client.Api.Attributes
{
    /// <summary>
    /// Deletes the file that the action streamed back once the response has been written.
    /// </summary>
    public class DeleteResponseFileAttribute : ResultFilterAttribute
    {
        public override void OnResultExecuted(ResultExecutedContext context)
        {
            FileStreamResult result = context.Result as FileStreamResult;
            FileStream fileStream = result?.FileStream as FileStream;

            if (fileStream == null)
                return;

            // Closes the stream first so that the open handle does not block File.Delete.
            fileStream.Dispose();

            // Only IOException is caught and logged; other exceptions from File.Delete propagate.
            try
            {
                File.Delete(fileStream.Name);
            }
            catch (IOException e)
            {
                mLog.WarnFormat("Unable to delete the response file {0}: {1}",
                    fileStream.Name, e.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("DeleteResponseFileAttribute");
    }
}
