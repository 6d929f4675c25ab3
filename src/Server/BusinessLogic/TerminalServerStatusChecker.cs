/*
 * Decides whether a terminal server is online by sending a GET to a fixed node-status path over
 * HTTPS. The server counts as online only when it answers 200 OK. Certificates are checked by a
 * validator created for the given session. Every failure is logged and reported as offline, except
 * an inner InvalidCertificateException, which is rethrown. This lets callers tell certificate
 * problems apart from an unreachable server.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Server.BusinessLogic.Exceptions;
using Server.BusinessLogic.Interfaces;
using Server.Entities;

namespace Server.BusinessLogic
{
    public class TerminalServerStatusChecker : ITerminalServerStatusChecker
    {
        private const string uriNodeStatus = "/ts/v1/nodeStatus/terminalserver/";
        private static readonly string defaultUriScheme = Uri.UriSchemeHttps;

        private readonly ICertificateValidatorFactory certValidatorFactory;
        private readonly Serilog.ILogger log;

        public TerminalServerStatusChecker(ICertificateValidatorFactory certValidatorFactory, Serilog.ILogger logger)
        {
            this.log = logger.ForContext<TerminalServerStatusChecker>();
            this.certValidatorFactory = certValidatorFactory;
        }

        public bool IsTerminalServerOnline(Session session, string host, int port)
        {
            try
            {
                log.Debug("Checking terminal server online status for [{Host}:{Port}]", host, port);
                return this.IsTerminalServerOnlineAsync(session, host, port).Result;
            }
            catch (Exception e)
            {
                log.Error(e, "Checking terminal server online status for [{Host}:{Port}] failed", host, port);
                // Blocking on .Result wraps failures in an AggregateException, so the exception
                // from the async method is found in InnerException. The exact-type comparison
                // means only InvalidCertificateException itself is rethrown here.
                if (e.InnerException != null && e.InnerException.GetType() == typeof(InvalidCertificateException))
                {
                    throw e.InnerException;
                }
                return false;
            }
        }

        private async Task<bool> IsTerminalServerOnlineAsync(Session session,string host, int port)
        {
            // The path is absolute and fixed, so it does not depend on any relative-path
            // combining.
            var builder = new UriBuilder(defaultUriScheme, host, port, uriNodeStatus);

            var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
            using var handler = new HttpClientHandler();
            var validator = certValidatorFactory.Create(session);
            handler.ServerCertificateCustomValidationCallback = validator.Validate;
            using var client = new HttpClient(handler);
            try
            {
                using var response = await client.SendAsync(request);
                return response.StatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (HttpRequestException)
            {
                // Gives the validator the chance to throw for certificate errors; otherwise the
                // original HttpRequestException is rethrown and the outer catch turns it into
                // false.
                validator.ThrowCertificateExceptionIfErrors();
                throw;
            }
        }
    }
}
