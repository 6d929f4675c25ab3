/*
 * Gives the API controllers shared helpers that turn outcomes into HTTP responses. The bad-request
 * and OK helpers pass straight through to the framework. Every error helper funnels into one
 * private overload that always answers with HTTP 500 and wraps the intended status and a payload
 * in an ErrorResult body, so a client must read Status from the body rather than from the response
 * code.
 */
using Microsoft.AspNetCore.Mvc;
using Server.ViewModels;
using System.Net;

namespace Server.Controllers
{
    public abstract class BaseController : Controller
    {
        protected IActionResult BadRequestResult(string message)
        {
            return BadRequest(message);
        }

        protected IActionResult OkResult(object data)
        {
            return Ok(data);
        }

        protected IActionResult ErrorResult(string message)
        {
            // Passes default(HttpStatusCode), so the body's Status is 0 for generic errors.
            return ErrorResult(default(HttpStatusCode), message);            
        }

        protected IActionResult DeviceApiConnectionFailedResult(string message)
        {
            return ErrorResult(HttpStatusCode.ServiceUnavailable, message);
        }

        protected IActionResult UnauthorizedAccessResult(string message)
        {
            return ErrorResult(HttpStatusCode.Unauthorized, message);
        }

        protected IActionResult CertErrorResult(CertificateDetailViewModel certDetailsVm)
        {
            return ErrorResult(HttpStatusCode.Forbidden, certDetailsVm);            
        }

        private IActionResult ErrorResult(HttpStatusCode status, object value)
        {
            return StatusCode(500, new ErrorResult(status, value));
        }
    }

    public class ErrorResult
    {
        public ErrorResult(HttpStatusCode status, object value)
        {
            Status = status;
            Value = value;
        }

        public HttpStatusCode Status { get; }
        public object Value { get; }
    }
}
