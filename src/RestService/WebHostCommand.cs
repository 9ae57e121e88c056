using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.HPC.Tools.CLI;
using Melmedex.Tools.Common;
using Microsoft.Extensions.CommandLineUtils;

namespace Melmedex.Tools.RestService
{
    /// <summary>
    /// A command that launches the Rest service using built in settings
    /// and optional parameters to override those settings.
    /// </summary>
    public class WebHostCommandSettings : CommandSettings
    {
        /// <summary>
        /// A list of services to create or proxy.
        /// </summary>
        public List<ApiSettings> ApiSettings { get; set; } = new List<ApiSettings>();

        public WebHostCommandSettings()
            : base()
        {
            // Records this command's type and assembly name in the settings.
            Type = typeof(WebHostCommand).GetTypeAndAssemblyName();
        }
        /// <summary>
        /// The URL of the service to add or proxy.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The certificate file used for HTTPS.
        /// </summary>
        public string Certificate { get; set; }

        /// <summary>
        /// The password of the certificate file.
        /// </summary>
        public string CertificatePassword { get; set; }
    }

    /// <summary>
    /// Runs the REST host from command settings instead of a settings file.
    /// </summary>
    public class WebHostCommand : Command
    {
        readonly WebHostCommandSettings _settings;
        public WebHostCommand(CommandLineApplication cmd, string name, WebHostCommandSettings settings)
            : base(cmd, name, settings)
        {
            _settings = settings;
        }

        public override bool IsAsyncExecute => true;

        public override async Task<int> ExecuteAsync()
        {
            // The certificate reaches CreateWebHostBuilder only through these environment
            // variables, which stay set for the rest of the process. The password is read only
            // when a certificate is given.
            if(!string.IsNullOrWhiteSpace(_settings.Certificate))
            {
                Environment.SetEnvironmentVariable("RESTSERVICE_CERTIFICATE", _settings.Certificate);

                if (!string.IsNullOrWhiteSpace(_settings.CertificatePassword))
                {
                    Environment.SetEnvironmentVariable("RESTSERVICE_CERTIFICATE_PASSWORD", _settings.CertificatePassword);
                }
            }

            // Runs with no arguments. The token-less overload replaces
            // Program.ShutdownTokenSource. Returns 0 once the host stops, and exceptions
            // propagate.
            await Program.Run(new string[0], _settings.Url, _settings.ApiSettings);
            return 0;
        }
    }
}
