using Microsoft.AspNetCore.Mvc.Filters;

using Codice.LogWrapper;

namespace Codice.Client.Api.Attributes
{
    /// <summary>
    /// Turns an exception thrown by an action into a JSON error reply: 404 for an object that was
    /// not found, 500 for anything else.
    /// </summary>
    public class HandleApiExceptionAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            NotFoundException notFound = context.Exception as NotFoundException;

            if (notFound != null)
            {
                context.Result = ExceptionsBuilder.BuildNotFoundError(notFound);
                context.ExceptionHandled = true;
                return;
            }

            mLog.ErrorFormat("Error processing the API request: {0}", context.Exception.Message);
            mLog.DebugFormat("StackTrace: {0}", context.Exception.StackTrace);

            context.Result = ExceptionsBuilder.BuildServerError("{0}", context.Exception.Message);
            context.ExceptionHandled = true;
        }

        static readonly ILog mLog = LogManager.GetLogger("HandleApiExceptionAttribute");
    }
}
