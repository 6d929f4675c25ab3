/*
 * Checks adding, duplicate rejection, CSV import, listing and deleting of target terminal servers
 * within one signed-in session.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class TargetTerminalServerTests
    {
        private readonly ServiceFixture service;

        public TargetTerminalServerTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task TargetsAreAddedImportedAndDeleted()
        {
            var id = (int)(await service.SignInAsync("targets", "Upgrade"))["Id"];
            var groups = await service.SpocGroupsAsync(id);

            var add = new { TerminalServers = new[] { new { Host = "127.0.0.24", SpocGroupId = groups["Default"] } } };
            var (status, _) = await service.SendAsync(HttpMethod.Post, "api/TerminalServer", add);
            Assert.Equal(HttpStatusCode.OK, status);
            // The same host in the same group a second time is refused with 500 and a message in
            // Value.
            var (again, body) = await service.SendAsync(HttpMethod.Post, "api/TerminalServer", add);
            Assert.Equal(HttpStatusCode.InternalServerError, again);
            Assert.Equal("Server '127.0.0.24' already exists.", (string)body["Value"]);

            Assert.Equal(HttpStatusCode.OK, (await service.UploadAsync($"api/Import/{id}/{groups["Default"]}/target", "Terminal Server IP\n127.0.0.25\n")).Status);
            Assert.Equal(HttpStatusCode.OK, (await service.UploadAsync($"api/Import/{id}/{groups["Default"]}/target", "Spoc Group Name,Terminal Server IP\nBranch,127.0.0.24\n")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await service.UploadAsync($"api/Import/{id}/{groups["Default"]}/target", "Host\n127.0.0.26\n")).Status);

            var targets = (await service.GetAsync($"api/session/{id}/terminalServer/target"))["TerminalServers"];
            // Order is asserted exactly: first the three targets created at sign-in for sources
            // .21, .22 and .23, then the additions in the order they were made.
            Assert.Equal(new[] { "127.0.0.21 Default", "127.0.0.22 Default", "127.0.0.23 Branch", "127.0.0.24 Default", "127.0.0.25 Default", "127.0.0.24 Branch" },
                targets.Select(ts => $"{ts["Host"]} {groups.Single(g => g.Value == (int)ts["SpocGroupId"]).Key}"));

            var unused = (int)targets.Single(ts => (string)ts["Host"] == "127.0.0.25")["Id"];
            (status, _) = await service.SendAsync(HttpMethod.Delete, $"api/TerminalServer/{unused}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.DoesNotContain(unused, (await service.GetAsync($"api/session/{id}/terminalServer/target"))["TerminalServers"].Select(ts => (int)ts["Id"]));
        }
    }
}
