using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Melmedex.HPC.LogUtilities;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melmedex.Tools.Common
{
    public class BaseSettings
    {
        /// <summary>
        /// The services to create, in the order they are initialized.
        /// </summary>
        public List<ServiceSettings> Services { get; set; } = new List<ServiceSettings>();

        /// <summary>
        /// Reads a settings file; a "$type" picks the subclass of the value it stands in.
        /// </summary>
        public static T FromFile<T>(string path) where T : BaseSettings
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path),
                new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        }

        /// <summary>
        /// Resolves every type and assembly that the settings file names, and fails naming those missing.
        /// </summary>
        public static void CheckFromFile(string path)
        {
            var missing = new List<string>();
            var names = JObject.Parse(File.ReadAllText(path)).Descendants().OfType<JProperty>()
                .Where(p => p.Name == "$type" || p.Name == "Type" || p.Name == "Assembly");
            foreach (var name in names)
            {
                var value = (string)name.Value;
                var found = Resolves(() => name.Name == "Assembly" ? Assembly.Load(value) : (object)Type.GetType(value, true));
                LogService.Info("{0} {1}: {2}", name.Name, found ? "found" : "missing", value);
                if (!found)
                {
                    missing.Add(value);
                }
            }
            if (missing.Count > 0)
            {
                throw new Exception("Missing dependencies: " + string.Join(", ", missing));
            }
        }

        private static bool Resolves(Func<object> resolve)
        {
            try
            {
                return resolve() != null;
            }
            catch
            {
                return false;
            }
        }

        public static IConfiguration GetConfiguration()
        {
            return new ConfigurationBuilder().AddEnvironmentVariables().Build();
        }

        /// <summary>
        /// Creates each listed service that the service collection lacks, then initializes them in list order.
        /// </summary>
        public async Task CreateServicesIfNeededAsync()
        {
            var created = new List<Service>();
            foreach (var settings in Services)
            {
                if (!ServiceCollection.Instance.AllServices.ContainsKey(settings.ServiceType))
                {
                    created.Add(ServiceCollection.Instance.Add(Type.GetType(settings.Type, true), settings));
                }
            }
            foreach (var service in created)
            {
                await service.InitializeAsync();
            }
        }
    }
}
