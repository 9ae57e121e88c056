/*
 * Configures the ASP.NET Core application that Program builds. SetupServiceConfiguration runs from
 * the constructor and loads each configured API assembly from the static ApiSettingsList,
 * recording it as an ApiDefinition. When a ServiceConfiguration API is registered, it also adds an
 * endpoint entry for each definition. ConfigureServices adds MVC with BSON input, an exception
 * filter, an HSTS filter for non-http base URLs and Newtonsoft JSON settings. Configure builds the
 * request pipeline in order: the services' early middleware, session, optional identity and JWT
 * handling, CORS, the services' remaining middleware, security headers, static files and MVC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Melmedex.Tools.Common;
using Melmedex.Tools.RestServiceConfig;
using Melmedex.HPC.LogUtilities;
using Melmedex.HPC.Tools.Mvc;
using Melmedex.Identity.Core;
using Melmedex.Authentication.Tools;
using EnvironmentName = Melmedex.Tools.Common.EnvironmentName;
using ServiceCollection = Melmedex.Tools.Common.ServiceCollection;

namespace Melmedex.Tools.RestService
{
    public class Startup
    {
        /// <summary>
        /// When this is set before ConfigureServices runs, JSON uses TypeNameHandling.Auto, writing
        /// and reading type names wherever the runtime type differs from the declared type.
        /// </summary>
        public static bool UseTypeNameHandlingAuto = false;
        /// <summary>
        /// Must be set before a Startup is constructed, because SetupServiceConfiguration iterates
        /// it with foreach and a null list throws.
        /// </summary>
        public static List<ApiSettings> ApiSettingsList { get; set; } = null;
        public static string BaseUrl { get; set; }

        /// <summary>
        /// The default is to use the assembly's version.  However, for API's with a root path, the configured version
        /// is used instead.
        /// </summary>
        public static string DetermineApiVersion(ApiDefinition api)
        {
            // Version.ToString() is evaluated in both cases, so ApiSettings.Version must not be
            // null even when the assembly version is the one returned.
            var appVersionNumber = api.ApiSettings.Version.ToString();
            if (string.IsNullOrWhiteSpace(api.ApiSettings.RootPath))
            {
                appVersionNumber = (
                api.Assembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute
                ).InformationalVersion;
            }
            return appVersionNumber;
        }

        public Startup(IHostingEnvironment env)
        {
            Configuration = BaseSettings.GetConfiguration();
            // Runs once for each Startup instance, and each run adds to the static registry and to
            // the ApiDefinitions list again.
            SetupServiceConfiguration();
        }

        public static void SetupServiceConfiguration()
        {
            foreach (var api in ApiSettingsList)
            {
                ApiSettingsRegistry.AddApiSettings(api);
                // api.Assembly is an assembly name passed to Assembly.Load, which throws when the
                // assembly cannot be loaded, stopping startup.
                var assembly = Assembly.Load(api.Assembly);

                var definition = new ApiDefinition()
                {
                    Assembly = assembly,
                    ApiSettings = api,
                };

                ServiceConfigHelper.ApiDefinitions.Add(definition);

                LogService.Info("API Loaded " + api.Name + " version " + DetermineApiVersion(definition));
            }

            // When the lookup returns null or a type other than ServiceConfigApiSettings, the
            // first member access throws and the empty catch swallows it. An exception part-way
            // through the loop keeps the entries added so far.
            try
            {
                var serviceConfigApiSettings = ApiSettingsRegistry.GetApiSettings("ServiceConfiguration") as ServiceConfigApiSettings;

                if (!string.IsNullOrWhiteSpace(serviceConfigApiSettings.ExternalBaseUrl))
                {
                    BaseUrl = serviceConfigApiSettings.ExternalBaseUrl;
                }

                BaseUrl = BaseUrl.TrimEnd('/') + '/';

                // add apis
                foreach (var def in ServiceConfigHelper.ApiDefinitions)
                {
                    var endpoint = (BaseUrl ?? "");

                    if (!string.IsNullOrWhiteSpace(serviceConfigApiSettings.ApiEndpointBaseUrl))
                    {
                        endpoint = serviceConfigApiSettings.ApiEndpointBaseUrl.TrimEnd('/') + '/';
                    }

                    if (string.IsNullOrWhiteSpace(def.ApiSettings.RootPath))
                    {
                        endpoint += def.ApiSettings.Name;
                    }

                    endpoint = endpoint.TrimEnd('/') + '/';


                    serviceConfigApiSettings.ServiceConfigurations.Add(new ApiConfig()
                    {
                        ApiName = def.ApiSettings.Name,
                        ApiRootPath = def.ApiSettings.RootPath,
                        ExternalRouting = def.ApiSettings.ExternalRouting,
                        RemoteRegistrationEnabled = def.ApiSettings.RemoteRegistrationEnabled,
                        ApiVersion = DetermineApiVersion(def),
                        EndPoint = endpoint,
                    });
                }
            }
            catch
            {
                // ignored - this is optional
            }
        }

        public IConfiguration Configuration { get; set; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            ServiceConfigHelper.Startup(services, "RootHost");

            // add HttpClient for use
            services.AddHttpClient();

            var environmentInfoService = ServiceCollection.Instance.GetService<EnvironmentInfoService>();

            services.AddMvc(options =>
            {
                // Endpoint routing is turned off so that the UseMvcWithDefaultRoute call in
                // Configure can be used.
                options.EnableEndpointRouting = false;
                options.InputFormatters.Add(new BsonInputFormatter()); // Add Bson Input Formatter
                // EnvironmentInfoService decides verbose error output, given the Production and
                // Development environment names passed here.
                options.Filters.Add(new ApiExceptionFilterAttribute()
                {
                    VerboseError = environmentInfoService.HaveRestAPIVerboseError(new[] { EnvironmentName.Production, EnvironmentName.Development }),
                });

                if (!BaseUrl.StartsWith("http://"))
                {
                    options.Filters.Add(new RequireHstsHeaderAttribute
                    {
                        IncludeSubDomains = true,
                        Permanent = true,
                        MaxAge = 31536000
                    });
                }
            })
            .AddNewtonsoftJson(options =>
            {
                options.SerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
                if(UseTypeNameHandlingAuto)
                {
                    options.SerializerSettings.TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto;
                }
            })
            .SetCompatibilityVersion(CompatibilityVersion.Version_2_1);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // list assemblies performing routes first
            foreach (var service in ServiceCollection.Instance.GetAllServices())
            {
                // Middleware providers get two passes, both in the service collection's order:
                // UseFirst here, ahead of everything else, and Use after CORS.
                if (service is IMiddlewareProvider middlewareProvider)
                {
                    middlewareProvider.UseFirst(app);
                }
            }

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Enable Session
            app.UseSession();

            // Identity pages and the JWT middleware are added only when an IdentityProviderService
            // is registered. They sit after session and before CORS.
            if (ServiceCollection.Instance.TryGetService<IdentityProviderService>() != null)
            {
                // this is needed to load pages from the Melmedex.Identity nuget
                app.UseIdentityProvider();

                // add the JwtMiddleware for Auth Token validation
                app.UseMiddleware<JwtMiddleware>();
            }

            var externalUrisService = ServiceCollection.Instance.GetService<ExternalUrisService>();
            var corsOriginAllowed = externalUrisService.GetAllowedCorsOriginsUris().Select(uri => uri.TrimEnd('/'));
            if(externalUrisService.ForceExternalUriToSsl)
            {
                corsOriginAllowed = corsOriginAllowed.Select(p => p.Replace("http:", "https:"));
            }

            var environmentInfo = ServiceCollection.Instance.GetService<EnvironmentInfoService>().EnvironmentName;
            if (environmentInfo == EnvironmentName.Production || environmentInfo == EnvironmentName.Development)
            {
                // add local development exceptions
                // force to https
                corsOriginAllowed = corsOriginAllowed.Select(p => p.Replace("http:", "https:"));

                // allow both http and https
                corsOriginAllowed = corsOriginAllowed.Concat(corsOriginAllowed.Select(p => p.Replace("https:", "http:")));
            }

            // Materialised once, so the lazy Select and Concat chain is not run again for every
            // origin check.
            var corsOriginAllowedArray = corsOriginAllowed.ToArray();

            app.UseCors(b => {
                // dynamically match origin
                b.SetIsOriginAllowed(host => corsOriginAllowedArray.Any(origin => string.Compare(host, origin, true) == 0))
                  .WithOrigins(corsOriginAllowedArray)
                  .AllowAnyHeader()
                  .AllowAnyMethod()
                  .AllowCredentials()
                  .SetPreflightMaxAge(TimeSpan.FromHours(1));
            });

            // list the remaining services for their use()
            foreach (var service in ServiceCollection.Instance.GetAllServices())
            {
                if (service is IMiddlewareProvider middlewareProvider)
                {
                    middlewareProvider.Use(app);
                }
            }

            // Override the http headers
            app.Use(async (context, next) =>
            {
                // Sets the headers before calling the rest of the pipeline, so responses produced
                // by later middleware, static files and MVC included, carry them. Middleware
                // registered earlier, such as CORS, sits outside this step.
                HttpSecurityHeaders.SetSecurityHeaders(context);
                await next.Invoke();
            });

            app.UseStaticFiles();
            // Last step in the pipeline: MVC with the default controller/action/id route, plus
            // attribute routes such as those of EnvironmentController and VersionController.
            app.UseMvcWithDefaultRoute();
        }
    }
}
