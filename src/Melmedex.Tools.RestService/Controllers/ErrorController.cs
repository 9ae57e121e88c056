using Microsoft.AspNetCore.Mvc;
using System;

namespace Melmedex.Tools.RestService.Controllers
{
    /// <summary>
    /// Implements a controller to facilitate tests
    /// </summary>
    [Route("[controller]")]
    public class ErrorController : Controller
    {
        [HttpGet]
        public void ThrowError([FromQuery] string message)
        {
            // Every request fails with the caller's message, so error handling can be tested.
            throw new Exception(message);
        }
    }
}
