/*
 * Configures the ASP.NET Core app that RESTListener hosts. It registers the controllers from this
 * assembly with an exception filter, and uses Newtonsoft JSON with camelCase names and nulls
 * omitted. Requests are routed to those controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Codice.Client.Api.Attributes;

namespace Codice.Client.Api
{
    public class WebApiStartup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers(options =>
            {
                options.Filters.Add(new HandleApiExceptionAttribute());
            })
            .AddApplicationPart(typeof(WebApiStartup).Assembly)
            .AddNewtonsoftJson(options =>
                {
                    options.SerializerSettings.ContractResolver =
                        new CamelCasePropertyNamesContractResolver();
                    options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                });
            // The service is registered only if BaseCommandsAPI.Get returns an instance.
            // Otherwise, controllers that need IBaseCommandsApi cannot be constructed by
            // dependency injection.
            BaseCommandsAPI baseCommands = BaseCommandsAPI.Get();
            if(baseCommands != null)
                services.AddSingleton<IBaseCommandsApi>(baseCommands);
        }

        public void Configure(IApplicationBuilder app)
        {
            // UseRouting must come before UseEndpoints so that an endpoint is chosen before the
            // endpoint middleware runs it.
            app.UseRouting();

            app.UseEndpoints(endpoints=>
            {
                endpoints.MapControllers();
            });
        }
    }
}
