/*
 * Keeps one process-wide dictionary of services keyed by ServiceSettings.ServiceType. Readers copy
 * the values under the dictionary's lock, GetService creates a missing service from default
 * settings, and Clear disposes every listed service before emptying the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// The services of this process, by the key they are registered under.
    /// </summary>
    public class ServiceCollection
    {
        public static ServiceCollection Instance { get; } = new ServiceCollection();

        public Dictionary<string, Service> AllServices { get; } = new Dictionary<string, Service>();

        public IEnumerable<Service> GetAllServices()
        {
            lock (AllServices)
            {
                // The copy lets callers enumerate without holding the lock while Add changes the
                // dictionary.
                return AllServices.Values.ToList();
            }
        }

        public T TryGetService<T>() where T : Service
        {
            return GetAllServices().OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// The registered T, else a T created with its default settings and registered.
        /// </summary>
        public T GetService<T>() where T : Service
        {
            // Holding the lock across the look-up and Add makes check-and-create one step. The
            // inner locks are re-entries by the same thread.
            lock (AllServices)
            {
                var service = TryGetService<T>();
                if (service == null)
                {
                    // Relies on T's first constructor taking its settings as the first parameter,
                    // and on that settings type having a parameterless constructor; otherwise this
                    // throws.
                    var settingsType = typeof(T).GetConstructors()[0].GetParameters()[0].ParameterType;
                    service = (T)Add(typeof(T), (ServiceSettings)Activator.CreateInstance(settingsType));
                }
                return service;
            }
        }

        internal Service Add(Type type, ServiceSettings settings)
        {
            var service = (Service)Activator.CreateInstance(type, settings);
            lock (AllServices)
            {
                // A service already under this key is replaced without being disposed.
                AllServices[settings.ServiceType] = service;
            }
            return service;
        }

        public void Clear()
        {
            foreach (var service in GetAllServices())
            {
                service.Dispose();
            }
            lock (AllServices)
            {
                AllServices.Clear();
            }
        }
    }
}
