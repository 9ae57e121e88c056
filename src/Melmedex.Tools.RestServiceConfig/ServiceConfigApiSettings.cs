using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.Tools.RestServiceConfig
{
    /// <summary>
    /// The settings of the ServiceConfiguration API, and the list of the APIs this host serves.
    /// </summary>
    public class ServiceConfigApiSettings : ApiSettings
    {
        public string ExternalBaseUrl { get; set; }
        public string ApiEndpointBaseUrl { get; set; }
        public List<ApiConfig> ServiceConfigurations { get; set; } = new List<ApiConfig>();
    }

    public class ApiConfig
    {
        public string ApiName { get; set; }
        public string ApiRootPath { get; set; }
        public bool ExternalRouting { get; set; }
        public bool RemoteRegistrationEnabled { get; set; }
        public string ApiVersion { get; set; }
        public string EndPoint { get; set; }
    }
}
