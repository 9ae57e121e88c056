using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Melmedex.HPC.Tools.Mvc
{
    /// <summary>
    /// Answers an action's exception with 500 and its message; with VerboseError also its type and stack trace.
    /// </summary>
    public class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public bool VerboseError { get; set; }

        public override void OnException(ExceptionContext context)
        {
            var ex = context.Exception;
            var error = VerboseError ? new { ex.Message, Type = ex.GetType().FullName, ex.StackTrace } : (object)new { ex.Message };
            context.Result = new ObjectResult(error) { StatusCode = StatusCodes.Status500InternalServerError };
            context.ExceptionHandled = true;
        }
    }

    /// <summary>
    /// Requires HTTPS, and sends Strict-Transport-Security on HTTPS answers.
    /// </summary>
    public class RequireHstsHeaderAttribute : RequireHttpsAttribute
    {
        public bool IncludeSubDomains { get; set; }
        public int MaxAge { get; set; }

        public override void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            base.OnAuthorization(filterContext);
            if (filterContext.HttpContext.Request.IsHttps)
            {
                filterContext.HttpContext.Response.Headers["Strict-Transport-Security"] =
                    $"max-age={MaxAge}" + (IncludeSubDomains ? "; includeSubDomains" : "");
            }
        }
    }

    /// <summary>
    /// A service that adds middleware: UseFirst before the host's own, Use after it.
    /// </summary>
    public interface IMiddlewareProvider
    {
        void UseFirst(IApplicationBuilder app);
        void Use(IApplicationBuilder app);
    }

    public static class HttpSecurityHeaders
    {
        public static void SetSecurityHeaders(HttpContext context)
        {
            var headers = context.Response.Headers;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "DENY";
            headers["X-XSS-Protection"] = "1; mode=block";
        }
    }
}
