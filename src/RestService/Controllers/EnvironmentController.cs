/*
 * Serves GET environments/routes, which lists every attribute-routed action known to the MVC
 * action descriptor provider, with its route name, template, parameter names and HTTP methods. The
 * environment name is read from the shared service collection first. The list is returned only
 * when that name is Production or Development; any other environment gets a Forbid result.
 */
using System.Linq;
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Mvc;

namespace Melmedex.Tools.RestService
{
    /// <summary>
    /// Route to the Environment API.
    /// </summary>
    [Route("environments")]
    public class EnvironmentController : Controller
    {
        private readonly Microsoft.AspNetCore.Mvc.Infrastructure.IActionDescriptorCollectionProvider _actionDescriptorCollectionProvider;

        /// <summary>View All Routes</summary>
        public EnvironmentController(Microsoft.AspNetCore.Mvc.Infrastructure.IActionDescriptorCollectionProvider actionDescriptorCollectionProvider)
        {
            _actionDescriptorCollectionProvider = actionDescriptorCollectionProvider;
        }

        /// <summary>
        /// Get all Routes.
        /// </summary>
        [HttpGet(@"routes")]
        public IActionResult GetAllRoutes()
        {
            var env = ServiceCollection.Instance.GetService<EnvironmentInfoService>().EnvironmentName;

            if (!(env == EnvironmentName.Production || env == EnvironmentName.Development))
            {
                return Forbid();
            }

            // Actions without attribute routing are skipped, because Name and Template come from
            // AttributeRouteInfo. RequestType joins the verbs of each HTTP method constraint, so
            // an action limited to GET and HEAD yields "GET, HEAD", and one with no such
            // constraint yields an empty string.
            var infoList = _actionDescriptorCollectionProvider.ActionDescriptors.Items
                .Where(ad => ad.AttributeRouteInfo != null)
                .Select(ad => new RouteInfo()
                {
                    Name = ad.AttributeRouteInfo.Name,
                    Template = ad.AttributeRouteInfo.Template,
                    Parameters = ad.Parameters.Select(p => p.Name).ToArray(),
                    RequestType = string.Join(", ", ad.ActionConstraints.OfType<Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint>().SelectMany(h => h.HttpMethods).ToArray()),
                })
                .ToList();
            return Ok(infoList);
        }

        public class RouteInfo
        {
            public string Name;
            public string Template;
            public string[] Parameters;
            public string RequestType;
        }
    }
}
