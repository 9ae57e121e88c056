/*
 * Defines the environment names, the type-name helper that fills settings.Type, the settings every
 * service carries, and a base service whose virtual hooks do nothing unless a subclass overrides
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;

namespace Melmedex.Tools.Common
{
    public enum EnvironmentName
    {
        Development,
        Staging,
        Production,
    }

    public static class TypeExtensions
    {
        /// <summary>
        /// "Namespace.TypeName, AssemblyName", the form Type.GetType resolves.
        /// </summary>
        public static string GetTypeAndAssemblyName(this Type type)
        {
            // Example: a type Ns.Svc in assembly Lib gives "Ns.Svc, Lib", with no version or
            // public key token.
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }

    public class ServiceSettings
    {
        /// <summary>
        /// The service class, as "Namespace.TypeName, AssemblyName".
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The key the service is registered under.
        /// </summary>
        public string ServiceType { get; set; }
    }

    public abstract class Service : IDisposable
    {
        /// <summary>
        /// The base ignores the settings; each subclass keeps its own typed copy. ServiceCollection
        /// builds services by passing the settings to a constructor.
        /// </summary>
        protected Service(ServiceSettings settings) { }

        public virtual IEnumerable<Type> GetServicesRequired() { yield break; }

        public virtual Task InitializeAsync() => Task.CompletedTask;

        public virtual void Dispose() { }

        public virtual void BeforeCreateHost(string[] args) { }

        public virtual void BeforeBuildHost(IWebHostBuilder hostBuilder) { }

        public virtual void BeforeRun(IWebHost host) { }

        public virtual void AfterRun(IWebHost host) { }
    }
}
