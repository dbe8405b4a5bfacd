using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Filters;

namespace Codice.Client.Api.Attributes
{
    /// <summary>
    /// Answers 400 when an argument of the action came with no value (a missing body or route
    /// value), so the action never runs with a null input.
    /// </summary>
    public class CheckForNullParametersAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            foreach (KeyValuePair<string, object> argument in context.ActionArguments)
            {
                if (argument.Value != null)
                    continue;

                context.Result = ExceptionsBuilder.BuildBadRequestError(
                    "The parameter '{0}' cannot be null.", argument.Key);
                return;
            }

            foreach (var parameter in context.ActionDescriptor.Parameters)
            {
                if (context.ActionArguments.ContainsKey(parameter.Name))
                    continue;

                context.Result = ExceptionsBuilder.BuildBadRequestError(
                    "The parameter '{0}' cannot be null.", parameter.Name);
                return;
            }
        }
    }
}
