// Stand-in for the Melmedex.Monitoring.Core client of the monitoring server, which is not rebuilt here:
// a published message is written through LogService instead of being sent to the server.
using System.Threading.Tasks;
using Melmedex.HPC.LogUtilities;
using Melmedex.Tools.Common;

namespace Melmedex.Monitoring.Core
{
    public class MonitorSettings : ServiceSettings
    {
        public MonitorSettings()
        {
            Type = typeof(Monitor).GetTypeAndAssemblyName();
            ServiceType = Type;
        }
    }

    public class Monitor : Service
    {
        public Monitor(MonitorSettings settings) : base(settings) { }

        /// <summary>
        /// The Monitor in the service collection, or null where none is configured.
        /// </summary>
        public static Monitor Instance => ServiceCollection.Instance.TryGetService<Monitor>();

        public static Task InstancePublishGlobalMessageAsync(string topic, object message)
        {
            Instance?.PublishGlobalMessage(topic, message);
            return Task.CompletedTask;
        }

        private void PublishGlobalMessage(string topic, object message)
        {
            LogService.Info("{0}: {1}", topic, message);
        }
    }
}
