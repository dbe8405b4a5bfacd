using System.Linq;

using Microsoft.AspNetCore.Mvc.Filters;

namespace Codice.Client.Api.Attributes
{
    /// <summary>
    /// Answers 400 with the binding errors when the request's input did not bind to the model.
    /// </summary>
    public class ValidateModelStateAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.ModelState.IsValid)
                return;

            string errors = string.Join(" ", context.ModelState.Values
                .SelectMany(value => value.Errors)
                .Select(error => string.IsNullOrEmpty(error.ErrorMessage)
                    ? error.Exception?.Message
                    : error.ErrorMessage));

            context.Result = ExceptionsBuilder.BuildBadRequestError("{0}", errors);
        }
    }
}
