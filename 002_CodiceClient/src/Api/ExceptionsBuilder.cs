/*
 * Turns errors into JSON ActionResults that carry an ErrorResponse. The response uses 404 for not
 * found, 400 for a bad request and 500 for a server error.
 */
using Microsoft.AspNetCore.Mvc;

using Codice.Client.Api.Model;

namespace Codice.Client.Api
{
    internal static class ExceptionsBuilder
    {
        internal static ActionResult BuildNotFoundError(NotFoundException e)
        {
            // Passes the exception message with no args, so it is used verbatim and never parsed
            // as a format string.
            return BuildNotFoundError(e.Message);
        }

        internal static ActionResult BuildNotFoundError(string message, params object[] args)
        {
            return BuildException(
                NOT_FOUND_STATUS_CODE,
                message, args);
        }

        internal static ActionResult BuildBadRequestError(string message, params object[] args)
        {
            return BuildException(
                BAD_REQUEST_STATUS_CODE,
                message, args);
        }

        internal static ActionResult BuildServerError(string message, params object[] args)
        {
            return BuildException(
                SERVER_ERROR_STATUS_CODE,
                message, args);
        }

        static ActionResult BuildException(int statusCode, string message, params object[] args)
        {
            ErrorResponse error = new ErrorResponse();
            // Only a message given with args is a format string; one without them may carry the
            // user's input, braces included, and is kept as it is.
            error.Message = args.Length == 0 ? message : string.Format(message, args);
            // The same number goes into the JSON body and into the HTTP status of the result.
            error.Code = statusCode;

            return new JsonResult(error) { StatusCode = statusCode };
        }

        const int NOT_FOUND_STATUS_CODE = 404;
        const int BAD_REQUEST_STATUS_CODE = 400;
        const int SERVER_ERROR_STATUS_CODE = 500;
    }
}
