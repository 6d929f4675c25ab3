/*
 * Reads spooler-controller groups, spooler controllers, device counts and paged device lists from
 * a remote JSON REST API. Each public method builds a GET request with BuildRequest and sends it
 * through SendRequestAsync, which returns the body on 200, null on any other non-401 status, and
 * throws UnauthorizedAccessException on 401. Callers treat a null body as "nothing returned" and
 * parse the JSON dynamically, converting each `data` item to a DTO and dropping items whose
 * conversion fails. The paged device read retries a failing page on connection errors and raises a
 * progress event for each page it loads.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Server.BusinessLogic.Exceptions;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;
using System.IO;
using System.Net;
using System.Net.Http;

namespace Server.BusinessLogic
{
    public class DeviceApiCommunicator : IDeviceApiCommunicator
    {
        /// <summary>
        /// Prefix for every request path; it ends in "/" so Path.Combine adds no separator of its
        /// own.
        /// </summary>
        private const string commonUri = "api/v1/";

        private readonly Session                       session;
        private readonly string                        hostname;
        private readonly int                           port;
        private readonly string                        username;
        private readonly string                        domain;
        private readonly string                        uriScheme;
        /// <summary>
        /// Computed once from "username:password" for the Basic scheme, e.g. user "a" and password
        /// "b" give "a:b", which encodes to "YTpi".
        /// </summary>
        private readonly string                        credentials;
        private readonly TimeSpan                      requestTimeout;
        private readonly int                           deviceListPageSize;
        private readonly ILogger                       log;
        private readonly ICertificateValidatorFactory  certValidatorFactory;

        /// <summary>
        /// Raised once per loaded page whose totalPages parses, carrying the number of devices that
        /// page added after filtering.
        /// </summary>
        public event EventHandler<DevicesCommunicatorProgressEventArgs> GetDevicesBySpocProgress;

        /// <summary>
        /// Port, tenant domain, timeout and page size come from the configuration, while host and
        /// scheme come from the arguments.
        /// </summary>
        public DeviceApiCommunicator(Session session, string hostname, string username, string password, string uriScheme, ICertificateValidatorFactory certValidatorFactory, IDeviceApiConfiguration deviceApiConfiguration, ILogger logger)
        {
            log = logger.ForContext<DeviceApiCommunicator>();

            this.session = session;
            this.certValidatorFactory = certValidatorFactory;
            requestTimeout = deviceApiConfiguration.RequestTimeout;
            deviceListPageSize = deviceApiConfiguration.DeviceListPageSize;
            port = deviceApiConfiguration.Port;
            domain = deviceApiConfiguration.Domain;

            this.hostname = hostname;
            this.username = username;
            this.uriScheme = uriScheme;
            credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        }

        /// <summary>
        /// Returns true only when a 200 body parses as JSON, and false for any other non-401
        /// status. A 401 surfaces as UnauthorizedAccessException, and invalid JSON throws from the
        /// parser.
        /// </summary>
        public async Task<bool> CanSuccessfullyAuthorizeAsync()
        {
            var request = BuildRequest(HttpMethod.Get, "devices");

            try
            {
                string result = await SendRequestAsync(request).ConfigureAwait(false);

                if (result != null)
                {
                    JsonConvert.DeserializeObject(result);
                    return true;
                }

                return false;
            }
            catch (AggregateException exception)
            {
                log.Error(exception, "Unable to authorize as user [{Username}]", username);
                // Rethrows the innermost exception, so callers see the underlying error and not
                // the AggregateException wrapper.
                throw exception.GetBaseException();
            }
        }

        public async Task<IEnumerable<SpocGroupDto>> GetAllSpocGroupsAsync()
        {
            try
            {
                log.Debug("Reading all SPOC groups from [{Hostname}]", hostname);

                var request = BuildRequest(HttpMethod.Get, "spooler-controller-groups");

                string result = await SendRequestAsync(request).ConfigureAwait(false);

                if (result != null)
                {
                    log.Debug("Parsing SPOC groups from [{Hostname}]", hostname);

                    var parsedResult = JsonConvert.DeserializeObject<dynamic>(result);

                    // Select and Where are lazy, so each DTO is built only when the caller
                    // enumerates the result, after this method and its catch blocks have returned.
                    // Enumerating the result twice builds the DTOs again.
                    return ((IEnumerable<dynamic>)parsedResult.data).Select<dynamic, SpocGroupDto>(d => SpocGroupDtoFromDynamic(d)).Where(d => d != null);
                }
                else
                {
                    log.Debug("No SPOC groups returned from [{Hostname}]", hostname);
                    return Enumerable.Empty<SpocGroupDto>();
                }
            }
            catch (AggregateException exception)
            {
                log.Error(exception, "Failed to read all SPOC groups from [{Hostname}]", hostname);
                throw exception.GetBaseException();
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed to read all SPOC groups from [{Hostname}]", hostname);
                throw;
            }
        }

        /// <summary>
        /// Returning null lets the caller's Where filter drop a malformed group, so one bad entry
        /// does not fail the whole list.
        /// </summary>
        private SpocGroupDto SpocGroupDtoFromDynamic(dynamic d)
        {
            try
            {
                return new SpocGroupDto(d);
            }
            catch (Exception e)
            {
                log.Error(e, "Failed to parse SPOC group to DTO");
                return null;
            }
        }

        public async Task<IEnumerable<SpocDto>> GetSpocsBySpocGroupAsync(string spocGroupGuid)
        {
            try
            {
                log.Debug("Reading SPOCs for group [{SpocGroupGuid}] from [{Hostname}]", spocGroupGuid, hostname);

                var request = BuildRequest(HttpMethod.Get, $"spooler-controller-groups/{spocGroupGuid}/spooler-controllers");

                string result = await SendRequestAsync(request).ConfigureAwait(false);

                if (result != null)
                {
                    var parsedResult = JsonConvert.DeserializeObject<dynamic>(result);

                    // Same lazy conversion as the group list: SpocDtoFromDynamic runs during the
                    // caller's enumeration.
                    return ((IEnumerable<dynamic>)parsedResult.data).Select<dynamic, SpocDto>(d => SpocDtoFromDynamic(d)).Where(d => d != null);
                }
                else
                {
                    log.Debug("No SPOCs returned for group [{SpocGroupGuid}] from [{Hostname}]", spocGroupGuid, hostname);
                    return Enumerable.Empty<SpocDto>();
                }
            }
            catch (AggregateException exception)
            {
                log.Error(exception, "Failed to read SPOCs for group [{SpocGroupGuid}] from [{Hostname}]", spocGroupGuid, hostname);
                throw exception.GetBaseException();
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed to read SPOCs for group [{SpocGroupGuid}] from [{Hostname}]", spocGroupGuid, hostname);
                throw;
            }
        }

        /// <summary>
        /// A failed conversion is logged and yields null, which the Where filter in
        /// GetSpocsBySpocGroupAsync removes.
        /// </summary>
        private SpocDto SpocDtoFromDynamic(dynamic d)
        {
            try
            {
                return new SpocDto(d);
            }
            catch (Exception e)
            {
                log.Error(e, "Failed to parse SPOC to DTO");
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when the API answers with a non-200, non-401 status, which separates "no
        /// answer" from a count of 0.
        /// </summary>
        public async Task<int> GetDeviceCountForSpocAsync(string spocGuid)
        {
            try
            {
                log.Debug("Reading device count for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);

                // With a page size of 1, the page count equals the device count. For example, 37
                // devices give totalPages 37, so the method returns 37.
                var request = BuildRequest(HttpMethod.Get, $"spooler-controllers/{spocGuid}/devices", "?page=0&size=1");

                string result = await SendRequestAsync(request).ConfigureAwait(false);

                if (result != null)
                {
                    var parsedResult = JsonConvert.DeserializeObject<dynamic>(result);

                    // If totalPages is absent or not an integer string, TryParse leaves
                    // deviceCount at 0.
                    int.TryParse((string)parsedResult.meta.page.totalPages, out int deviceCount);

                    log.Debug("[{Count}] devices returned for SPOC [{SpocGuid}] from [{Hostname}]", deviceCount, spocGuid, hostname);

                    return deviceCount;
                }
                else
                {
                    log.Debug("No devices returned for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);
                    return -1;
                }
            }
            catch (AggregateException exception)
            {
                log.Error(exception, "Failed to read device for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);
                throw exception.GetBaseException();
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed to read device for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);
                throw;
            }
        }

        /// <summary>
        /// Collects every installed device by walking pages from 0 until the reported page count is
        /// reached or a non-200 status ends the loop.
        /// </summary>
        public async Task<IEnumerable<DeviceDto>> GetDevicesBySpocAsync(string spocGuid)
        {
            try
            {
                log.Debug("Reading all devices for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);

                var deviceList = new List<DeviceDto>();
                int pageNumber = 0;

                // Counts consecutive failures of the current page only; it is reset after any page
                // succeeds.
                int retryCount = 0;
                while (true)
                {
                    // A new request is built on each pass because HttpClient refuses to send the
                    // same HttpRequestMessage twice, and a retry must send the same page again.
                    var request = BuildRequest(HttpMethod.Get, $"spooler-controllers/{spocGuid}/devices", $"?page={pageNumber}&size={deviceListPageSize}");
                    try
                    {
                        string result = await SendRequestAsync(request).ConfigureAwait(false);

                        // A non-200 status ends paging quietly, and the devices gathered so far
                        // are returned.
                        if (result == null)
                        {
                            break;
                        }

                        var parsedResult = JsonConvert.DeserializeObject<dynamic>(result);

                        int prevDeviceCount = deviceList.Count;

                        // Only items whose attributes.terminal.status is "INSTALLED" are kept.
                        // AddRange enumerates at once, so conversion happens here, unlike the lazy
                        // lists above.
                        deviceList.AddRange(((IEnumerable<dynamic>)parsedResult.data).Where(d => d.attributes.terminal.status == "INSTALLED").Select<dynamic, DeviceDto>(d => DeviceDtoFromDynamic(d)).Where(d => d != null));

                        ++pageNumber;

                        retryCount = 0;

                        // Paging stops only when totalPages parses and pageNumber has reached it;
                        // if it never parses, the loop runs until a null result or a thrown error.
                        // For example, with totalPages 3, pages 0, 1 and 2 are read, and the break
                        // happens when pageNumber becomes 3.
                        if (int.TryParse((string)parsedResult.meta.page.totalPages, out int pageCount))
                        {
                            GetDevicesBySpocProgress?.Invoke(this, new DevicesCommunicatorProgressEventArgs(deviceList.Count - prevDeviceCount));
                            if (pageNumber >= pageCount)
                            {
                                break;
                            }
                        }
                    }
                    catch (DeviceApiConnectionException exception)
                    {
                        // retryCount is incremented inside the log call before the check below.
                        // pageNumber is not advanced, so the loop re-requests the same page. Only
                        // DeviceApiConnectionException is retried; a 401 or a parse error leaves
                        // the loop at once.
                        log.Debug(exception, "Loading page [{pageNumber}] failed for [{retryCnt}/{totalRetryCnt}] time.", pageNumber, ++retryCount, 4);
                        // Retry 4 time then throw last error occured.
                        if (retryCount > 3)
                        {
                            // On the fourth consecutive failure of a page, the outer catch logs
                            // the error and rethrows it, and the devices gathered so far are
                            // discarded.
                            throw;
                        }
                    }
                }

                log.Debug("[{Count}] devices returned for SPOC [{SpocGuid}] from [{Hostname}]", deviceList.Count, spocGuid, hostname);

                return deviceList;
            }
            catch (AggregateException exception)
            {
                log.Error(exception,"Failed to read device for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);
                throw exception.GetBaseException();
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed to read device for SPOC [{SpocGuid}] from [{Hostname}]", spocGuid, hostname);
                throw;
            }
        }

        /// <summary>
        /// Returns null on failure so the Where filter on the same line as the call drops the
        /// device.
        /// </summary>
        private DeviceDto DeviceDtoFromDynamic(dynamic d)
        {
            try
            {
                return new DeviceDto(d);
            }
            catch (Exception e)
            {
                log.Error(e, "Failed to parse device to DTO");
                return null;
            }
        }

        /// <summary>
        /// With relativeUri "devices", Path.Combine gives "api/v1/devices". The query is passed as
        /// UriBuilder's extra value, which must start with "?" or "#", hence the leading "?" in
        /// callers.
        /// </summary>
        private HttpRequestMessage BuildRequest(HttpMethod httpMethod, string relativeUri, string query = null, string content = null)
        {
            string uri = Path.Combine(commonUri, relativeUri);
            UriBuilder builder = new UriBuilder(uriScheme, hostname, port, uri, query ?? string.Empty);
            var request = new HttpRequestMessage(httpMethod, builder.Uri);
            // Credentials and the tenant domain header go on every request, because each call uses
            // a new HttpClient with no default headers.
            request.Headers.Add("Authorization", "Basic " + credentials);
            request.Headers.Add("YSoft-SafeQ-Tenant-Domain", domain);

            // Content is attached only when non-empty, with the JSON:API media type.
            if (!string.IsNullOrEmpty(content))
            {
                request.Content = new StringContent(content, Encoding.UTF8, "application/vnd.api+json");
            }

            return request;
        }

        /// <summary>
        /// A new handler and client are created and disposed for each call. The validator is
        /// created per call from the session, so any certificate errors it records belong to this
        /// request alone.
        /// </summary>
        private async Task<string> SendRequestAsync(HttpRequestMessage request)
        {
            log.Debug("Sending request [{url}]", request.RequestUri);

            using (var httpClientHandler = new HttpClientHandler())
            {
                var validator = certValidatorFactory.Create(session);
                httpClientHandler.ServerCertificateCustomValidationCallback = validator.Validate;
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    // A timeout surfaces as TaskCanceledException, which the general catch below
                    // wraps as DeviceApiConnectionException, so paging retries it like a network
                    // error.
                    httpClient.Timeout = requestTimeout;

                    try
                    {
                        using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                        {
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.OK:
                                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                // This is thrown inside the try, and the dedicated catch below
                                // rethrows it unchanged so that the general catch does not wrap
                                // it.
                                case HttpStatusCode.Unauthorized:
                                    throw new UnauthorizedAccessException();
                                default:
                                    return null;
                            }
                        }
                    }
                    catch (HttpRequestException httpRequestException)
                    {
                        // An AuthenticationException inside means the TLS handshake failed. The
                        // validator may throw a certificate-specific exception for errors it
                        // recorded; if it does not, the original exception is rethrown.
                        if (httpRequestException.InnerException is AuthenticationException)
                        {
                            log.Debug("cert error");
                            validator.ThrowCertificateExceptionIfErrors();
                            throw;
                        }
                        else
                        {
                            // Other transport failures become DeviceApiConnectionException, the
                            // type that GetDevicesBySpocAsync retries.
                            throw new DeviceApiConnectionException(httpRequestException.InnerException.Message, httpRequestException.InnerException);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Any remaining failure, including a timeout or a body read error, is
                        // wrapped in the same retryable type.
                        throw new DeviceApiConnectionException("Device API communication error.", exception);
                    }
                }
            }
        }
    }
}
