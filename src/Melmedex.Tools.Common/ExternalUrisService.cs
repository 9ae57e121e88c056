/*
 * Exposes the allowed CORS origins and the force-to-SSL flag from its settings. With default
 * settings the origins list is empty and the flag is false.
 */
using System.Collections.Generic;

namespace Melmedex.Tools.Common
{
    public class ExternalUrisServiceSettings : ServiceSettings
    {
        public ExternalUrisServiceSettings()
        {
            Type = typeof(ExternalUrisService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        public List<string> AllowedCorsOrigins { get; set; } = new List<string>();
        public bool ForceExternalUriToSsl { get; set; }
    }

    /// <summary>
    /// The origins outside this service that may call it.
    /// </summary>
    public class ExternalUrisService : Service
    {
        private readonly ExternalUrisServiceSettings _settings;

        public ExternalUrisService(ExternalUrisServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public bool ForceExternalUriToSsl => _settings.ForceExternalUriToSsl;

        public IEnumerable<string> GetAllowedCorsOriginsUris()
        {
            // Returns the settings' own list rather than a copy, so later changes to
            // AllowedCorsOrigins show up in later calls.
            return _settings.AllowedCorsOrigins;
        }
    }
}
