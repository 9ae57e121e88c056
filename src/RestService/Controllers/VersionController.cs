/*
 * Answers GET version with a plain-text report built in three parts. It starts with the
 * informational version of the assembly that holds Startup. Next comes one line per loaded API
 * definition, giving its name, its assembly's informational version and its build date. Last is
 * one line per entry in the shared service collection, giving a short name and the build date of
 * the service's type. The API definitions list is filled by Startup.SetupServiceConfiguration, so
 * it is empty until that has run.
 */
using System;
using System.Linq;
using System.Reflection;
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Melmedex.Tools.RestService
{
    /// <summary>
    /// Gets the Version Number.
    /// </summary>
    [Route("[controller]")]
    public class VersionController : Controller
    {
        [HttpGet(Name = "GetVersions")]
        public IActionResult Index()
        {
            // get service version number
            string serviceVersionNumber = (typeof(Startup).GetTypeInfo().Assembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute).InformationalVersion;
            string ret = "Service Version: " + serviceVersionNumber + "\n";
            foreach(var defn in Tools.RestServiceConfig.ServiceConfigHelper.ApiDefinitions)
            {
                // get app version number
                string appVersionNumber = (
                    defn.Assembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute
                    ).InformationalVersion;
                // Get build date
                string buildDate = BuildDateAttribute.GetBuildDate(defn.Assembly).ToString();
                ret += string.Format("{0}: {1} ({2})\n", defn.ApiSettings.Name, appVersionNumber, buildDate);
            }
            ret += "\nInternal Services:\n";
            var services = ServiceCollection.Instance.AllServices;
            foreach(var service in services)
            {
                // Keeps the text before the first comma of the key, then the last dot-separated
                // part of that text, so a key such as "A.B.Foo, A.B" becomes "Foo".
                var serviceName = service.Key.Split(',')[0].Split('.').Last();
                ret += string.Format("{0} ({1})\n", serviceName, BuildDateAttribute.GetBuildDate(service.Value.GetType()));
            }
            return Ok(ret);
        }
    }
}
