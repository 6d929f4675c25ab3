/*
 * Checks that signing in reuses the session of the same user, and that Upgrade loads groups and
 * every page of devices with a target per source. It also checks how a wrong password and an
 * unreachable host are reported.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class SignInTests
    {
        private readonly ServiceFixture service;

        public SignInTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task UpgradeLoadsInstalledDevicesOfAllPagesAndGivesEachSourceItsTarget()
        {
            // With NotSelected, sign-in loads no groups.
            var id = (int)(await service.SignInAsync("signin", "NotSelected"))["Id"];
            var (_, groups) = await service.SendAsync(HttpMethod.Get, $"api/session/{id}/spocGroup");
            Assert.Empty(groups["SpocGroups"]);

            // Signing in again as the same user on the same host returns the same session id and
            // now loads the groups.
            var session = await service.SignInAsync("signin", "Upgrade");
            Assert.Equal(id, (int)session["Id"]);
            (_, groups) = await service.SendAsync(HttpMethod.Get, $"api/session/{id}/spocGroup");
            Assert.Equal(new[] { "Default", "Branch" }, groups["SpocGroups"].Select(g => (string)g["Name"]));
            var (_, progress) = await service.SendAsync(HttpMethod.Get, $"api/session/{id}/updateProgress");
            // Progress is already 100 when sign-in returns, so the loading has finished by then.
            Assert.Equal(100, (int)progress);

            var (_, devices) = await service.SendAsync(HttpMethod.Get, $"api/session/{id}/device");
            // Sorted before comparing because the response order is not asserted. Five devices
            // with page size 2 show that all three pages were read.
            Assert.Equal(new[]
            {
                "device-a1-1 127.0.0.21", "device-a1-2 127.0.0.21", "device-a1-4 127.0.0.21",
                "device-a2-1 127.0.0.22", "device-b1-1 127.0.0.23"
            }, devices["Devices"].Select(d => $"{d["DeviceGuid"]} {d["TerminalServerFromName"]}").OrderBy(d => d));
            foreach (var device in devices["Devices"])
            {
                // Each target has the same host as its source but is a separate record with its
                // own id.
                Assert.Equal((string)device["TerminalServerFromName"], (string)device["TerminalServerToName"]);
                Assert.NotEqual((int)device["TerminalServerFromId"], (int)device["TerminalServerToId"]);
            }
        }

        [Fact]
        public async Task WrongPasswordAnswers401AndAServerThatIsDownAnswers503()
        {
            // Accepts the certificate first, so the next two calls reach the password and
            // connection checks instead of getting 403.
            await service.SignInAsync("signin", "NotSelected");

            var (status, body) = await service.SendAsync(HttpMethod.Put, "api/session",
                new { Hostname = "127.0.0.1", Username = "signin", Password = "wrong", MigrationType = "Upgrade" });
            // Device API failures come back as 500, with the original code in the body's Status
            // field.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal(401, (int)body["Status"]);

            (status, body) = await service.SendAsync(HttpMethod.Put, "api/session",
                new { Hostname = ServiceFixture.NothingListens, Username = "signin", ServiceFixture.Password, MigrationType = "Upgrade" });
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal(503, (int)body["Status"]);
        }
    }
}
