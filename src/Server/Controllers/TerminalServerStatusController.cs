/*
 * Checks the online and certificate status of a list of terminal servers in one session, writes
 * the results back into the posted list and returns it. Status loads the session with its terminal
 * servers, then runs CheckServerStatus for every entry in parallel. Each check asks the injected
 * ITerminalServerStatusChecker about the host on the default port. Certificate flags and
 * thumbprints set on stored servers are persisted by SaveChanges in the finally block.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Server.BusinessLogic;
using Server.BusinessLogic.Exceptions;
using Server.Configuration;
using Server.Entities;
using Server.ViewModels;
using System.Linq;
using System.Threading.Tasks;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class TerminalServerStatusController : BaseController
    {
        private readonly EntityContext entityContext;
        private readonly ITerminalServerStatusChecker tsStatusChecker;
        private readonly ILogger log;

        public TerminalServerStatusController(EntityContext entityContext, ITerminalServerStatusChecker tsStatusChecker, ILogger logger)
        {
            log = logger.ForContext<TerminalServerStatusController>();
            this.entityContext = entityContext;
            this.tsStatusChecker = tsStatusChecker;
        }

        [HttpPost]
        public IActionResult Status([FromBody]TerminalServerStatusListViewModel terminalServerStatusList)
        {
            // Only a null body or a null list is rejected; an empty list passes and is returned
            // unchanged.
            if (terminalServerStatusList?.TerminalServerStatuses == null)
            {
                log.Error("Terminal server status list parameter is null or empty");
                return BadRequestResult("terminalServerStatusList parameter is invalid");
            }

            try
            {
                var session = entityContext.Sessions
                    .Include(s => s.TerminalServers)
                    .SingleOrDefault(s => s.Id == terminalServerStatusList.SessionId);

                if (session == null)
                {
                    log.Debug("Session [{Id}] not found", terminalServerStatusList.SessionId);
                    return BadRequest($"Unknown session [{terminalServerStatusList.SessionId}]");
                }

                log.Debug("Checking terminal server statuses");
                // Each entry is changed in place, so the same list object returned below carries
                // the results.
                Parallel.ForEach(terminalServerStatusList.TerminalServerStatuses, ts => CheckServerStatus(session, ts));

                return OkResult(terminalServerStatusList);
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "Getting terminal server status failed.");
                return ErrorResult(ex.Message);
            }
            finally
            {
                // Because this runs in finally, certificate changes made on tracked servers are
                // saved even when a check threw, and it also runs after the unknown-session
                // return.
                entityContext.SaveChanges();
            }
        }

        private void CheckServerStatus(Session session, TerminalServerStatusViewModel ts)
        {
            TerminalServer terminalServer = null;
            // An entry without a host is resolved by id among the session's servers, and Single
            // throws if that id is not in the session. Only in this case is the stored server
            // tracked, so its CertificateError and Thumbprint are updated. Entries posted with a
            // host change only the view model.
            if (string.IsNullOrEmpty(ts.Host))
            {
                terminalServer = session.TerminalServers.Single(p => p.Id == ts.Id);
                ts.Host = terminalServer.Host;
            }

            try
            {
                ts.IsOnline = tsStatusChecker.IsTerminalServerOnline(session, ts.Host, Globals.DefaultTerminalServerPort);
                ts.HasCertificateError = false;
                if (terminalServer != null)
                {
                    terminalServer.CertificateError = false;
                }
            }
            catch (InvalidCertificateException certificateException)
            {
                log.Error(certificateException, "Certificate not valid for terminals server[{Hostname}]", ts.Host);
                // A certificate failure still marks the server online and attaches the certificate
                // details taken from the exception.
                ts.IsOnline = true;
                ts.HasCertificateError = true;
                ts.CertificateDetail = new CertificateDetailViewModel(certificateException.CertificateDetail);

                if (terminalServer != null)
                {
                    terminalServer.CertificateError = true;
                    terminalServer.Thumbprint = certificateException.CertificateDetail.Thumbprint;
                }
            }
        }
    }
}
