/*
 * Starts a stub process for the device API and then the web service in this process, shared by the
 * test classes of the "Service" collection, and gives them HTTP helpers. The constructor runs in a
 * fixed order: it sets XDG_CONFIG_HOME, starts the stub on a free port and waits for its ready
 * line, then builds the host with --deviceApiPort pointing at that stub. Every helper goes through
 * SendAsync or UploadAsync on the one Client, so every call carries the expected User-Agent.
 * Dispose kills the stub and stops the host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Starts the SafeQ stand-in (stubs/SafeQServer) with safeq-data.json, then the service once for all tests,
    /// as Program joins it, with its data folder in a fresh temporary folder.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Sent as the default User-Agent header and passed to the service as --userAgent;
        /// StartTests shows that a request without it gets 401.
        /// </summary>
        public const string UserAgent = "MigrationToolTests";
        public const string Password = "secret";
        /// <summary>
        /// Tests use this host where they expect the service to find nothing: 503 on sign-in and
        /// IsOnline false in a status check.
        /// </summary>
        public const string NothingListens = "127.0.0.29";

        private readonly IWebHost host;
        private readonly Process stub;

        public string DataFolder { get; }
        public HttpClient Client { get; }
        /// <summary>
        /// Collects each stdout line of the stub for inspection; at end of stream the event
        /// delivers null Data, which is queued too.
        /// </summary>
        public ConcurrentQueue<string> StubOutput { get; } = new ConcurrentQueue<string>();

        public ServiceFixture()
        {
            // The GUID makes a new folder per run, so the service starts without an existing
            // data.db. The variable is process-wide and is set before BuildWebHost runs.
            var configHome = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            DataFolder = Path.Combine(configHome, "SafeQMigrationTool");

            var deviceApiPort = FreePort();
            var ready = new TaskCompletionSource<bool>();
            // Runs the stub from the test output folder with its data file and port as arguments;
            // stdout is redirected so the ready line can be watched.
            stub = Process.Start(new ProcessStartInfo("dotnet",
                $"SafeQServer.dll safeq-data.json {deviceApiPort}") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
            stub.OutputDataReceived += (sender, e) =>
            {
                StubOutput.Enqueue(e.Data);
                // The ready line completes the task with true, and an early exit completes it with
                // false. TrySetResult lets whichever happens first win without throwing on the
                // second.
                if (e.Data?.StartsWith("SafeQ stand-in ready") == true) ready.TrySetResult(true);
            };
            stub.Exited += (sender, e) => ready.TrySetResult(false);
            // Without this, Exited never fires and a crashed stub would only show up as the
            // 60-second timeout.
            stub.EnableRaisingEvents = true;
            stub.BeginOutputReadLine();
            // A timeout and an early exit both throw, so no test runs without the stub.
            if (!ready.Task.Wait(TimeSpan.FromSeconds(60)) || !ready.Task.Result)
                throw new InvalidOperationException("The SafeQ stand-in did not start.");

            var port = FreePort();
            // --deviceListPageSize 2 makes the service page through the device list. For the five
            // devices in SignInTests that takes three pages (2, 2, 1).
            host = Program.BuildWebHost(new[]
            {
                "--port", port.ToString(), "--userAgent", UserAgent, "--deviceApiDomain", "Tests",
                "--deviceApiPort", deviceApiPort.ToString(), "--requestTimeout", "10", "--deviceListPageSize", "2"
            });
            host.Start();

            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            Client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        }

        /// <summary>
        /// Errors are not thrown here; the status is returned for the caller to check. An empty
        /// body gives null. A body that is not JSON, such as plain 1.0.0, comes back as a string
        /// token. DateParseHandling.None keeps date-like strings as text, so they compare exactly.
        /// </summary>
        public async Task<(HttpStatusCode Status, JToken Body)> SendAsync(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JToken json = null;
            try { json = text.Length > 0 ? JToken.ReadFrom(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None }) : null; }
            catch (JsonReaderException) { json = text; }
            return (response.StatusCode, json);
        }

        /// <summary>
        /// Fails the test right at the call when the answer is not 200.
        /// </summary>
        public async Task<JToken> GetAsync(string path)
        {
            var (status, body) = await SendAsync(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        /// <summary>
        /// Maps group name to id; ToDictionary throws if two groups share a name.
        /// </summary>
        public async Task<Dictionary<string, int>> SpocGroupsAsync(int sessionId) =>
            (await GetAsync($"api/session/{sessionId}/spocGroup"))["SpocGroups"].ToDictionary(g => (string)g["Name"], g => (int)g["Id"]);

        public async Task<Dictionary<string, JToken>> DevicesAsync(int sessionId) =>
            (await GetAsync($"api/session/{sessionId}/device"))["Devices"].ToDictionary(d => (string)d["DeviceGuid"]);

        /// <summary>
        /// The POST answer is not used for the id. Instead the target list is searched by host and
        /// group, and Single throws unless exactly one matches.
        /// </summary>
        public async Task<int> AddTargetAsync(int sessionId, int spocGroupId, string host)
        {
            var (status, _) = await SendAsync(HttpMethod.Post, "api/TerminalServer",
                new { TerminalServers = new[] { new { Host = host, SpocGroupId = spocGroupId } } });
            Assert.Equal(HttpStatusCode.OK, status);
            return (int)(await GetAsync($"api/session/{sessionId}/terminalServer/target"))["TerminalServers"]
                .Single(ts => (string)ts["Host"] == host && (int)ts["SpocGroupId"] == spocGroupId)["Id"];
        }

        /// <summary>
        /// Waits until the migrations of these devices have ended (Success or Failed), for 30 seconds at most.
        /// </summary>
        public async Task<Dictionary<int, JToken>> EndedMigrationsAsync(int sessionId, params int[] deviceIds)
        {
            // 300 attempts with 100 ms pauses give about 30 seconds. Results of 3 or more count as
            // ended. After the last attempt the current state is returned for the caller to
            // assert. With no matching ids, All is true at once.
            for (var attempt = 0; ; attempt++)
            {
                var migrations = (await GetAsync($"api/session/{sessionId}/migration"))["MigrationList"]
                    .Where(m => deviceIds.Contains((int)m["Id"])).ToDictionary(m => (int)m["Id"]);
                if (migrations.Values.All(m => (int)m["MigrationResult"] >= 3) || attempt == 300)
                    return migrations;
                await Task.Delay(100);
            }
        }

        public async Task<(HttpStatusCode Status, string Body)> UploadAsync(string path, string csv)
        {
            // The file goes in the form part "file". The raw text is returned, not JSON, so
            // callers can search error messages in it.
            using var form = new MultipartFormDataContent { { new StringContent(csv), "file", "import.csv" } };
            using var response = await Client.PostAsync(path, form);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Signs in to the stand-in's Device API, accepting its certificate for a new session first.
        /// </summary>
        public async Task<JToken> SignInAsync(string username, string migrationType)
        {
            var credentials = new { Hostname = "127.0.0.1", Username = username, Password, MigrationType = migrationType };
            var (status, body) = await SendAsync(HttpMethod.Put, "api/session", credentials);
            // For a certificate that has not been accepted yet, the service answers 500 with
            // Status 403 and puts SessionId and Thumbprint in Value. These are sent back to accept
            // the certificate, and then sign-in is retried. If the certificate was already
            // accepted, the first PUT succeeds and this is skipped.
            if (status == HttpStatusCode.InternalServerError && (int)body["Status"] == 403)
            {
                await SendAsync(HttpMethod.Patch, "api/CertificateManager/certificate",
                    new { SessionId = (int)body["Value"]["SessionId"], Thumbprint = (string)body["Value"]["Thumbprint"] });
                (status, body) = await SendAsync(HttpMethod.Put, "api/session", credentials);
            }
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        /// <summary>
        /// Port 0 lets the OS pick a port. The listener is stopped at once so the stub or the host
        /// can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            stub.Kill();
            stub.Dispose();
            Client.Dispose();
            // Dispose cannot be async, so it blocks until the host has stopped.
            host.StopAsync().Wait();
            host.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one ServiceFixture for all classes marked [Collection("Service")] and does not
    /// run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
