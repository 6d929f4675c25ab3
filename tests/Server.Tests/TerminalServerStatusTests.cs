/*
 * Checks that status requests report online, offline and certificate errors per host before and
 * after the certificate is accepted, and that a host can be requested by terminal server id.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class TerminalServerStatusTests
    {
        private readonly ServiceFixture service;

        public TerminalServerStatusTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task StatusTellsOnlineOfflineAndCertificateErrorUntilAccepted()
        {
            // The first sign-in for "status" is refused over the certificate, but the answer
            // already has a session id, which the test reuses.
            var (_, refused) = await service.SendAsync(HttpMethod.Put, "api/session",
                new { Hostname = "127.0.0.1", Username = "status", ServiceFixture.Password, MigrationType = "NotSelected" });
            var sessionId = (int)refused["Value"]["SessionId"];
            var request = new { SessionId = sessionId, TerminalServerStatuses = new[] { new { Host = "127.0.0.24" }, new { Host = ServiceFixture.NothingListens } } };

            var (_, body) = await service.SendAsync(HttpMethod.Post, "api/TerminalServerStatus", request);
            var statuses = body["TerminalServerStatuses"];
            Assert.True((bool)statuses[0]["IsOnline"]);
            Assert.True((bool)statuses[0]["HasCertificateError"]);
            Assert.Equal((string)refused["Value"]["Thumbprint"], (string)statuses[0]["CertificateDetail"]["Thumbprint"]);
            Assert.False((bool)statuses[1]["IsOnline"]);
            Assert.False((bool)statuses[1]["HasCertificateError"]);

            await service.SignInAsync("status", "Upgrade");
            (_, body) = await service.SendAsync(HttpMethod.Post, "api/TerminalServerStatus", request);
            Assert.True((bool)body["TerminalServerStatuses"][0]["IsOnline"]);
            Assert.False((bool)body["TerminalServerStatuses"][0]["HasCertificateError"]);

            var (_, devices) = await service.SendAsync(HttpMethod.Get, $"api/session/{sessionId}/device");
            var source = devices["Devices"].First(d => (string)d["DeviceGuid"] == "device-b1-1");
            (_, body) = await service.SendAsync(HttpMethod.Post, "api/TerminalServerStatus",
                new { SessionId = sessionId, TerminalServerStatuses = new[] { new { Id = (int)source["TerminalServerFromId"] } } });
            Assert.Equal("127.0.0.23", (string)body["TerminalServerStatuses"][0]["Host"]);
            Assert.True((bool)body["TerminalServerStatuses"][0]["IsOnline"]);
        }
    }
}
