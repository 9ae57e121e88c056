/*
 * Runs a web host as a service. WebHostServiceSettings carries the URL, the API settings and an
 * optional certificate, and WebHostService reads them during initialization. InitializeAsync picks
 * a free port when no URL is set, passes certificate details through environment variables, then
 * starts the host through Program.Run. It keeps Program.Host so that Dispose can stop it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Hosting;

namespace Melmedex.Tools.RestService
{
    public class WebHostServiceSettings : ServiceSettings
    {
        public WebHostServiceSettings()
        {
            // Type and ServiceType both get this host's type and assembly name.
            this.Type = typeof(WebHostService).GetTypeAndAssemblyName();
            this.ServiceType = Type;
        }

        public List<ApiSettings> ApiSettings { get; set; } = new List<ApiSettings>();
        public string Url { get; set; }
        public string BaseUrl { get; set; } = "http://localhost";
        public string Certificate { get; set; }
        public string CertificatePassword { get; set; }
    }

    public class WebHostService : Service
    {
        private readonly WebHostServiceSettings _settings;
        private IWebHost _host;

        public WebHostService(WebHostServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public override IEnumerable<Type> GetServicesRequired() { yield break; }

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            if (_settings.Url == null)
            {
                var port = GatewayService.FreeTcpPort();
                _settings.Url = $"{_settings.BaseUrl}:{port}";
            }

            if (!String.IsNullOrWhiteSpace(_settings.Certificate))
            {
                Environment.SetEnvironmentVariable("RESTSERVICE_CERTIFICATE", _settings.Certificate);
                if (!String.IsNullOrWhiteSpace(_settings.CertificatePassword))
                {
                    Environment.SetEnvironmentVariable("RESTSERVICE_CERTIFICATE_PASSWORD", _settings.CertificatePassword);
                }
            }

            await Program.Run(new string[0], _settings.Url, _settings.ApiSettings, false);
            _host = Program.Host;
            // RunAsync is not awaited, so initialization returns while the host keeps serving.
            _host.RunAsync();
        }

        public string Url => _settings.Url;

        public override void Dispose()
        {
            if(_host != null) _host.StopAsync();
            base.Dispose();
        }
    }
}
