/*
 * Exposes two certificate decisions for a session over HTTP: accepting one certificate by
 * thumbprint, and turning the ignoring of all certificate errors on or off. Both endpoints check
 * the body for null, confirm the session exists in the database, and then delegate to the
 * certificate manager. A missing session maps to 400, a rejection or exception maps to the base
 * error result (HTTP 500), and success returns 200 with the echoed value.
 */
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Server.BusinessLogic.Interfaces;
using Server.Entities;
using Server.ViewModels;
using System;
using System.Linq;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class CertificateManagerController : BaseController
    {
        private readonly EntityContext entityContext;
        private readonly ILogger log;
        private readonly ICertificateManager certificateManager;

        public CertificateManagerController(EntityContext entityContext, ICertificateManager certificateManager, ILogger logger)
        {
            this.log = logger.ForContext<CertificateManagerController>();
            this.certificateManager = certificateManager;
            this.entityContext = entityContext;
        }

        [HttpPatch("certificate")]
        public IActionResult Accept([FromBody] CertificateDetailViewModel certDetailsVm)
        {
            if (certDetailsVm == null)
            {
                log.Error("Certificate details VM is null or empty");
                return this.BadRequestResult("Certificate details VM is null or empty");
            }

            try
            {
                // SingleOrDefault throws if two sessions share the Id, and that exception lands in
                // the catch and becomes an error result rather than a 400.
                var session = this.entityContext.Sessions.SingleOrDefault(s => s.Id == certDetailsVm.SessionId);
                if (session == null)
                {
                    log.Debug("Session [{Id}] not found", certDetailsVm.SessionId);
                    return BadRequest($"Unknown session [{certDetailsVm.SessionId}]");
                }

                // Passes the stored session's Id, which equals the request's once the lookup
                // succeeds; a false return means the manager refused the thumbprint.
                var acceptResult = certificateManager.Accept(session.Id, certDetailsVm.Thumbprint);

                if (!acceptResult)
                {
                    log.Error("Certificate {Thumbprint} not accepted.", certDetailsVm.Thumbprint);
                    return this.ErrorResult($"Certificate not accepted.");
                }

                log.Debug("Certificate {Thumbprint} accepted as valid.", certDetailsVm.Thumbprint);
                // Returns the accepted thumbprint as the 200 body.
                return OkResult(certDetailsVm.Thumbprint);
            }
            catch (Exception ex)
            {
                // certDetailsVm is non-null here because the null case returned before the try.
                log.Error(ex, "Accepting certificate {Thumbprint} failed.", certDetailsVm.Thumbprint);
                return this.ErrorResult(ex.Message);
            }
        }

        [HttpPut("allErrorsIgnored")]
        public IActionResult AllErrorsIgnored([FromBody] IgnoreAllCertificateErrorsViewModel ignoreAllCertificateErrorsVm)
        {
            if (ignoreAllCertificateErrorsVm == null)
            {
                log.Error("Ignore certificate errors VM is null or empty");
                return this.BadRequestResult("Ignore certificate errors VM is null or empty");
            }

            try
            {
                var session = this.entityContext.Sessions.SingleOrDefault(s => s.Id == ignoreAllCertificateErrorsVm.SessionId);
                if (session == null)
                {
                    log.Debug("Session [{Id}] not found", ignoreAllCertificateErrorsVm.SessionId);
                    return BadRequest($"Unknown session [{ignoreAllCertificateErrorsVm.SessionId}]");
                }

                log.Debug("Setting IgnoreAllCertificateErrors to [{Value}].", ignoreAllCertificateErrorsVm.Value);
                // Applies the flag to the whole session through the manager and returns the
                // requested Value as the 200 body.
                this.certificateManager.SetIgnoreAllCertificateErrors(session.Id, ignoreAllCertificateErrorsVm.Value);
                return OkResult(ignoreAllCertificateErrorsVm.Value);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to update IgnoreAllCertificateErrors.");
                return this.ErrorResult(ex.Message);
            }
        }
    }
}
