/*
 * Lets a request continue down the pipeline only when its User-Agent header exactly equals a
 * configured value. Any other request stops here with status 401.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Server.Middleware
{
    public class UserAgentValidationMiddleware
    {
        private readonly RequestDelegate nextMiddlewareDelegate;
        private readonly string expectedUserAgent;

        public UserAgentValidationMiddleware(RequestDelegate nextMiddlewareDelegate, string expectedUserAgent)
        {
            this.nextMiddlewareDelegate = nextMiddlewareDelegate;
            this.expectedUserAgent = expectedUserAgent;
        }

        public async Task Invoke(HttpContext context)
        {
            var userAgentHeader = (string)context.Request.Headers["User-Agent"];
            // A missing header casts to null and is rejected. A blank or whitespace configured
            // value rejects every request. The comparison is ordinal and case-sensitive.
            if(userAgentHeader != null)
            {
                if(!string.IsNullOrWhiteSpace(expectedUserAgent) && userAgentHeader == expectedUserAgent)
                {
                    await nextMiddlewareDelegate.Invoke(context);
                    return;
                }
            }

            // The next delegate is not called on this path, so no later middleware runs for the
            // request.
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
        }
    }
}
