/*
 * GET returns the ServiceConfigurations list registered under ServiceConfiguration; missing
 * settings, or settings of another type, give a null body.
 */
using Microsoft.AspNetCore.Mvc;

namespace Melmedex.Tools.RestServiceConfig
{
    /// <summary>
    /// Lists the APIs this host serves.
    /// </summary>
    [Route("[controller]")]
    public class ServiceConfigurationController : Controller
    {
        [HttpGet]
        public IActionResult Get()
        {
            return Ok((ApiSettingsRegistry.GetApiSettings("ServiceConfiguration") as ServiceConfigApiSettings)?.ServiceConfigurations);
        }
    }
}
