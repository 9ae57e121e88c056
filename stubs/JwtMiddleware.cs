// Stand-in for the Melmedex.Authentication.Tools sign-in middleware, which is not rebuilt here:
// it validates no token and passes each request on.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Melmedex.Authentication.Tools
{
    public class JwtMiddleware
    {
        private readonly RequestDelegate _next;

        public JwtMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public Task Invoke(HttpContext context)
        {
            return _next(context);
        }
    }
}
