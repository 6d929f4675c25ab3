using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class MigrationTests
    {
        private readonly ServiceFixture service;

        public MigrationTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task MigrationClaimsOwnershipOnTheTargetOrFailsWithItsMessage()
        {
            var id = (int)(await service.SignInAsync("migrate", "Upgrade"))["Id"];
            var groups = await service.SpocGroupsAsync(id);
            var target = await service.AddTargetAsync(id, groups["Default"], "127.0.0.25");
            var down = await service.AddTargetAsync(id, groups["Branch"], ServiceFixture.NothingListens);
            var devices = await service.DevicesAsync(id);
            int first = (int)devices["device-a1-1"]["Id"], second = (int)devices["device-a2-1"]["Id"], third = (int)devices["device-b1-1"]["Id"];
            // Targets must be set before the run, because each device migrates to its
            // TerminalServerToId.
            await service.SendAsync(HttpMethod.Put, "api/Device", new
            {
                Devices = new[] { new { Id = first, TerminalServerToId = target }, new { Id = second, TerminalServerToId = target }, new { Id = third, TerminalServerToId = down } }
            });

            var (status, _) = await service.SendAsync(HttpMethod.Post, "api/Migration",
                new { Username = "migrate", ServiceFixture.Password, MigrationList = new[] { new { Id = first }, new { Id = second }, new { Id = third } } });
            // OK does not carry the results. EndedMigrationsAsync reads them once the runs have
            // ended.
            Assert.Equal(HttpStatusCode.OK, status);

            var migrations = await service.EndedMigrationsAsync(id, first, second, third);
            // Result 3 comes with the success message naming the target; the unreachable target
            // gives result 4 with the not-accessible message.
            Assert.Equal("3 Migration to [127.0.0.25] succeeded.", $"{migrations[first]["MigrationResult"]} {migrations[first]["MigrationResultMessage"]}");
            Assert.Equal(3, (int)migrations[second]["MigrationResult"]);
            Assert.Equal("4 Terminal server [127.0.0.29] is not accessible!", $"{migrations[third]["MigrationResult"]} {migrations[third]["MigrationResultMessage"]}");
            Assert.Contains("Terminal server 127.0.0.25 now owns device device-a1-1", service.StubOutput);
            Assert.Contains("Terminal server 127.0.0.25 now owns device device-a2-1", service.StubOutput);

            (status, _) = await service.SendAsync(HttpMethod.Post, "api/Migration", new { Username = "migrate", MigrationList = new[] { new { Id = first } } });
            // The same request without Password is refused before anything runs.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            (status, _) = await service.SendAsync(HttpMethod.Post, "api/Migration", new { Username = "migrate", ServiceFixture.Password, MigrationList = new object[0] });
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }
    }
}
