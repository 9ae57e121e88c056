// Stand-in for the Melmedex.Identity.Core identity provider, which is not rebuilt here:
// the service can be configured, and UseIdentityProvider adds nothing to the pipeline.
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Builder;

namespace Melmedex.Identity.Core
{
    public class IdentityProviderServiceSettings : ServiceSettings
    {
        public IdentityProviderServiceSettings()
        {
            Type = typeof(IdentityProviderService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }
    }

    public class IdentityProviderService : Service
    {
        public IdentityProviderService(IdentityProviderServiceSettings settings) : base(settings) { }
    }

    public static class IdentityProviderExtensions
    {
        public static IApplicationBuilder UseIdentityProvider(this IApplicationBuilder app)
        {
            return app;
        }
    }
}
