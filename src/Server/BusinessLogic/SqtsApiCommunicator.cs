/*
 * Talks to a terminal server's HTTPS API: it checks that the server is online, logs in to obtain a
 * token, and then asks to become leader of a device. The token and the connected flag are set by
 * AuthenticateToSqtsApi, and ClaimOwnership needs them, so AuthenticateToSqtsApi must succeed
 * first; otherwise ClaimOwnership returns false. Each request gets a URL under ts/v1 on the
 * server's host and port, and a fresh HttpClient. That client's certificate check comes from a
 * validator created for the server's session. The public methods block on the async work through
 * .Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Server.BusinessLogic.Exceptions;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;

namespace Server.BusinessLogic
{
    public class SqtsApiCommunicator : ISqtsApiCommunicator
    {
        private const string commonUri = "ts/v1";
        private const string uriAuth = "auth";
        private const string uriSqtsApiTerminal = "terminal";
        private const string tokenHeader = "Auth-SQTA-Token";
        /// <summary>
        /// Ten minutes, which is 600 seconds. It is applied as the timeout only for the ownership
        /// request; the login request keeps the HttpClient default.
        /// </summary>
        private const int claimOwnershipTimeoutSeconds = 10 * 60;
        private static readonly string defaultUriScheme = Uri.UriSchemeHttps;

        /// <summary>
        /// Kept as given and sent only in the login body built by ConnectToSqtsApi.
        /// </summary>
        private readonly string username, password;
        /// <summary>
        /// Flag representing the connection to current access point - token acquired.
        /// </summary>
        private bool isConnectedToSqtsApi;
        /// <summary>
        /// Token for access any other terminal server serveces.
        /// </summary>
        private string token = "";
        private readonly ITerminalServerStatusChecker tsStatusChecker;
        private readonly ICertificateValidatorFactory certValidatorFactory;
        private readonly Serilog.ILogger log;

        public SqtsApiCommunicator(TerminalServer terminalServer, string username, string password, ITerminalServerStatusChecker tsStatusChecker, ICertificateValidatorFactory certValidatorFactory, Serilog.ILogger logger)
        {
            this.log = logger.ForContext<SqtsApiCommunicator>();
            this.tsStatusChecker = tsStatusChecker;
            this.certValidatorFactory = certValidatorFactory;
            this.TerminalServer = terminalServer;
            this.username = username;
            this.password = password;
        }

        public TerminalServer TerminalServer { get; }

        public bool IsTerminalServerOnline()
        {
            return tsStatusChecker.IsTerminalServerOnline(TerminalServer.Session, TerminalServer.Host, TerminalServer.Port);
        }

        public bool AuthenticateToSqtsApi()
        {
            log.Debug("Authenticating to SQTS API (connected already: [{IsConnectedToSqtsApi}])", this.isConnectedToSqtsApi);
            // A failed login leaves the flag false, so the next call tries again. Once the flag is
            // true, later calls reuse the stored token without sending a new login request.
            if (!isConnectedToSqtsApi)
            {
                // Blocking on .Result means failures surface wrapped in an AggregateException
                // rather than as the original exception.
                this.isConnectedToSqtsApi = ConnectToSqtsApi().Result;
                log.Debug("SQTS API authenticated: [{IsConnectedToSqtsApi}]", this.isConnectedToSqtsApi);
            }
            return isConnectedToSqtsApi;
        }

        public bool ClaimOwnership(string deviceGuid)
        {
            log.Debug("Claiming ownership of the terminal [{DeviceGuid}]", deviceGuid);
            // Without a prior successful login the token would still be empty, so the request is
            // not sent at all.
            if(!this.isConnectedToSqtsApi)
            {
                log.Debug("Unable to claim ownership for terminal [{DeviceGuid}] -- not connected to SQTS API (wrong credentials?)", deviceGuid);
                return false;
            }
            var ret = this.SetOwnership(deviceGuid).Result;
            log.Debug("Claim ownership of terminal [{DeviceGuid}] response status code: [{Result}]", deviceGuid, ret);
            return ret;

        }

        /// <summary>
        /// Requests leadership (ownership) of the terminal.
        /// </summary>
        /// <param name="deviceGuid">Guid of the device to change ownership</param>
        /// <returns>True if elected owner.</returns>
        private async Task<bool> SetOwnership(string deviceGuid)
        {
            // Body asking the server to make this client the terminal's leader.
            var body = new TerminalPatchModel
            {
                IsLeader = true
            };

            var serializedData = JsonConvert.SerializeObject(body);

            // The relative path is "terminal" combined with the device guid; BuildRequest then
            // puts the ts/v1 prefix in front of it.
            var request = BuildRequest(new HttpMethod("PATCH"),
                                       Path.Combine(uriSqtsApiTerminal, deviceGuid),
                                       serializedData);
            // Token stored by ConnectToSqtsApi; it authorizes the PATCH.
            request.Headers.Add(tokenHeader, this.token);

            log.Debug("Request ownership for terminal [{DeviceGuid}] at [{Url}]", deviceGuid, request.RequestUri);

            using var handler = new HttpClientHandler();
            // A new validator for each request, so only certificate errors seen during this call
            // are available to it afterwards.
            var validator = certValidatorFactory.Create(this.TerminalServer.Session);
            handler.ServerCertificateCustomValidationCallback = validator.Validate;
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(claimOwnershipTimeoutSeconds);
            try
            {
                using var responseMessage = await client.SendAsync(request);
                // Only 200 OK counts as elected; any other status returns false instead of
                // throwing.
                return responseMessage.StatusCode == HttpStatusCode.OK;
            }
            catch (HttpRequestException)
            {
                // Lets the validator raise its own certificate exception for this failure; if it
                // returns, the bare throw rethrows the original HttpRequestException.
                validator.ThrowCertificateExceptionIfErrors();
                throw;
            }
        }
        private async Task<bool> ConnectToSqtsApi()
        {
            var body = new SqtsAuthenticationRequestData();
            var credentials = new Credentials { Username = this.username, Password = this.password };

            body.Credentials = credentials;
            string data = JsonConvert.SerializeObject(body);

            var request = BuildRequest(HttpMethod.Post, uriAuth, data);

            log.Debug("Authenticate to terminal [{Url}]", request.RequestUri);

            using var handler = new HttpClientHandler();
            var validator = certValidatorFactory.Create(this.TerminalServer.Session);
            handler.ServerCertificateCustomValidationCallback = validator.Validate;
            using var client = new HttpClient(handler);
            try
            {
                using var response = await client.SendAsync(request);

                // Overwrites any earlier token. Takes the first header value, or null when the
                // header is missing.
                token = response.Headers.TryGetValues(tokenHeader, out var tokenValues) ? tokenValues.FirstOrDefault() : null;
                // Both conditions are needed. For example, a 200 reply carrying a token still
                // returns false, and so does a 201 reply without one.
                return response.StatusCode == HttpStatusCode.Created && token != null;
            }
            catch (HttpRequestException)
            {
                validator.ThrowCertificateExceptionIfErrors();
                throw;
            }
        }

        /// <summary>
        /// Uses the https scheme with the server's host and port. The JSON body is attached as
        /// UTF-8 only when content is non-empty, so null or "" gives a request with no body.
        /// </summary>
        private HttpRequestMessage BuildRequest(HttpMethod httpMethod, string relativeUri, string content = null)
        {
            var uri = Path.Combine(commonUri, relativeUri);
            var builder = new UriBuilder(
                defaultUriScheme,
                this.TerminalServer.Host,
                this.TerminalServer.Port,
                uri);
            var request = new HttpRequestMessage(httpMethod, builder.Uri);

            if (!string.IsNullOrEmpty(content))
            {
                request.Content = new StringContent(content, Encoding.UTF8, "application/json");
            }
            return request;
        }
    }
}
