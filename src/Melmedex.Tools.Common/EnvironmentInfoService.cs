/*
 * Exposes the environment name and Microsoft log level from its settings, which default to
 * Development and Information, and checks whether the current environment is in a given list.
 */
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Melmedex.Tools.Common
{
    public class EnvironmentInfoServiceSettings : ServiceSettings
    {
        public EnvironmentInfoServiceSettings()
        {
            Type = typeof(EnvironmentInfoService).GetTypeAndAssemblyName();
            // The registration key equals the type name, so two settings objects left at these
            // defaults share one key in ServiceCollection, and the later one replaces the earlier.
            ServiceType = Type;
        }

        public EnvironmentName EnvironmentName { get; set; } = EnvironmentName.Development;
        public LogLevel MicrosoftLogLevel { get; set; } = LogLevel.Information;
    }

    /// <summary>
    /// The environment this process runs in.
    /// </summary>
    public class EnvironmentInfoService : Service
    {
        private readonly EnvironmentInfoServiceSettings _settings;

        public EnvironmentInfoService(EnvironmentInfoServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public EnvironmentName EnvironmentName => _settings.EnvironmentName;

        public LogLevel MicrosoftLogLevel => _settings.MicrosoftLogLevel;

        /// <summary>
        /// True when the current environment is one of those given.
        /// </summary>
        public bool HaveRestAPIVerboseError(EnvironmentName[] environments)
        {
            // Example: with EnvironmentName Staging, a list of Development and Staging gives true,
            // and an empty list gives false.
            return environments.Contains(EnvironmentName);
        }
    }
}
