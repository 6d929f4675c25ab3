using System;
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
    /// Starts the service once for all tests, as Program joins it, with its data folder in a fresh temporary folder.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string UserAgent = "MigrationToolTests";

        private readonly IWebHost host;

        public string DataFolder { get; }
        public HttpClient Client { get; }

        public ServiceFixture()
        {
            var configHome = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            DataFolder = Path.Combine(configHome, "SafeQMigrationTool");

            var port = FreePort();
            host = Program.BuildWebHost(new[]
            {
                "--port", port.ToString(), "--userAgent", UserAgent, "--deviceApiDomain", "Tests",
                "--deviceApiPort", "1", "--requestTimeout", "10", "--deviceListPageSize", "2"
            });
            host.Start();

            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            Client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        }

        public async Task<(HttpStatusCode Status, JToken Body)> SendAsync(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JToken json = null;
            try { json = text.Length > 0 ? JToken.Parse(text) : null; } catch (JsonReaderException) { json = text; }
            return (response.StatusCode, json);
        }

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
            Client.Dispose();
            host.StopAsync().Wait();
            host.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
