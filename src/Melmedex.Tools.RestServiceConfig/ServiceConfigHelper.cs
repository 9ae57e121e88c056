/*
 * Adds the API assemblies to MVC and keeps a name-to-settings registry of APIs. Startup reads
 * ApiDefinitions while it runs, so the list must be filled first. It also adds in-memory session
 * state and an authentication scheme named after the host whose handler authenticates no one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Melmedex.Tools.RestServiceConfig
{
    public class ApiDefinition
    {
        public Assembly Assembly { get; set; }
        public ApiSettings ApiSettings { get; set; }
    }

    public static class ServiceConfigHelper
    {
        public static List<ApiDefinition> ApiDefinitions { get; } = new List<ApiDefinition>();

        /// <summary>
        /// Registers the API assemblies' controllers, session and the host's authentication scheme.
        /// </summary>
        public static void Startup(IServiceCollection services, string hostName)
        {
            services.AddMvc().ConfigureApplicationPartManager(manager =>
            {
                // Distinct, together with the check below, keeps an assembly shared by several
                // APIs or already present as a part from being added twice.
                foreach (var assembly in ApiDefinitions.Select(api => api.Assembly).Distinct())
                {
                    if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                    {
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
                    }
                }
            });
            services.AddDistributedMemoryCache();
            // Session state is kept in the distributed memory cache registered on the line above.
            services.AddSession();
            // The host name is used both as the default scheme and as its name, so challenges and
            // forbids that name no scheme go to the handler below.
            services.AddAuthentication(hostName)
                .AddScheme<AuthenticationSchemeOptions, HostAuthenticationHandler>(hostName, null);
        }

        /// <summary>
        /// Authenticates no one: a challenge answers 401, a forbid 403.
        /// </summary>
        private class HostAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
        {
            public HostAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
                : base(options, logger, encoder) { }

            protected override Task<AuthenticateResult> HandleAuthenticateAsync()
            {
                // NoResult leaves requests anonymous instead of failing them, so actions with no
                // authorization rule still run.
                return Task.FromResult(AuthenticateResult.NoResult());
            }
        }
    }

    public static class ApiSettingsRegistry
    {
        private static readonly Dictionary<string, ApiSettings> _apiSettings = new Dictionary<string, ApiSettings>();

        public static void AddApiSettings(ApiSettings apiSettings)
        {
            // Keyed by Name: a later API with the same name replaces the earlier one.
            _apiSettings[apiSettings.Name] = apiSettings;
        }

        public static ApiSettings GetApiSettings(string name)
        {
            // An unknown name gives null instead of throwing.
            return _apiSettings.TryGetValue(name, out var apiSettings) ? apiSettings : null;
        }
    }
}
