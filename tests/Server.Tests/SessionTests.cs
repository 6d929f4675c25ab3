/*
 * Checks that sessions are listed, fetched by id, searched case-insensitively by hostname or
 * username, and emptied on delete.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class SessionTests
    {
        private readonly ServiceFixture service;

        public SessionTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task SessionsAreListedFoundAndEmptied()
        {
            var id = (int)(await service.SignInAsync("sessions", "Upgrade"))["Id"];
            // Adds a second session for user "sessions" under hostname localhost; the result is
            // not checked. This gives the username search two matches and the hostname search one.
            await service.SendAsync(HttpMethod.Put, "api/session",
                new { Hostname = "localhost", Username = "sessions", ServiceFixture.Password, MigrationType = "NotSelected" });

            Assert.Contains(id, (await service.GetAsync("api/session")).Select(s => (int)s["Id"]));
            var session = await service.GetAsync($"api/session/{id}");
            Assert.Equal("sessions", (string)session["Username"]);
            Assert.True((bool)session["HasValidModel"]);

            // "LocalHost" matches only the localhost session, "SESSIONS" matches both, and a
            // search with no criteria is rejected with 400.
            var (_, found) = await service.SendAsync(HttpMethod.Post, "search", new { Hostname = "LocalHost" });
            Assert.Equal(new[] { "localhost sessions" }, found.Select(s => $"{s["Hostname"]} {s["Username"]}"));
            (_, found) = await service.SendAsync(HttpMethod.Post, "search", new { Username = "SESSIONS" });
            Assert.Equal(2, found.Count());
            var (status, _) = await service.SendAsync(HttpMethod.Post, "search", new { });
            Assert.Equal(HttpStatusCode.BadRequest, status);

            (status, _) = await service.SendAsync(HttpMethod.Delete, $"api/session/{id}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Empty((await service.GetAsync($"api/session/{id}/spocGroup"))["SpocGroups"]);
            Assert.Empty((await service.GetAsync($"api/session/{id}/terminalServer/source"))["TerminalServers"]);
            Assert.Empty((await service.GetAsync($"api/session/{id}/device"))["Devices"]);
        }
    }
}
