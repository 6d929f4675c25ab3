/*
 * Migrates one device to a reachable target and one to the unreachable address. It then checks the
 * session report totals, the per-group breakdown, the full CSV and one group's CSV, and that
 * unknown session or group ids get BadRequest.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class ReportTests
    {
        private readonly ServiceFixture service;

        public ReportTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task ReportsCountAndListMigrationsPerSpocGroup()
        {
            var id = (int)(await service.SignInAsync("report", "Upgrade"))["Id"];
            var groups = await service.SpocGroupsAsync(id);
            var target = await service.AddTargetAsync(id, groups["Default"], "127.0.0.24");
            var down = await service.AddTargetAsync(id, groups["Branch"], ServiceFixture.NothingListens);
            var devices = await service.DevicesAsync(id);
            int succeeding = (int)devices["device-a1-1"]["Id"], failing = (int)devices["device-b1-1"]["Id"];
            await service.SendAsync(HttpMethod.Put, "api/Device", new
            {
                Devices = new[] { new { Id = succeeding, TerminalServerToId = target }, new { Id = failing, TerminalServerToId = down } }
            });
            await service.SendAsync(HttpMethod.Post, "api/Migration",
                new { Username = "report", ServiceFixture.Password, MigrationList = new[] { new { Id = succeeding }, new { Id = failing } } });
            await service.EndedMigrationsAsync(id, succeeding, failing);

            var report = await service.GetAsync($"api/session/{id}/report");
            // Migrated 2 is Succeed 1 plus Failed 1. Total 5 counts every device of the session,
            // the 4 in Default plus the 1 in Branch, as the group rows show.
            Assert.Equal("2 1 1 5", $"{report["Migrated"]} {report["Succeed"]} {report["Failed"]} {report["Total"]}");
            Assert.Equal(new[] { "Default 1 1 0 4", "Branch 1 0 1 1" }, report["SpocGroupReportList"]
                .Select(g => $"{g["SpocGroupName"]} {g["Migrated"]} {g["Succeed"]} {g["Failed"]} {g["Total"]}"));

            // RemoveEmptyEntries drops the blank entry after the final newline. If rows ended in
            // "\r\n", each would keep a trailing '\r' and the exact matches below would fail.
            var csv = (await service.Client.GetStringAsync($"api/Download/report/{id}/csv")).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Terminal name,IP address,Migrate from,Migrate to,Scheduled,SpoC group,Status", csv[0]);
            // One header row plus one row for each of the five devices.
            Assert.Equal(6, csv.Length);
            Assert.Contains("Printer A1-1,127.0.2.1,127.0.0.21,127.0.0.24,,Default,Success", csv);
            Assert.Contains("Printer B1-1,127.0.2.6,127.0.0.23,127.0.0.29,,Branch,Failed", csv);
            // A device that never ran still lists a target, equal to its source, because its
            // target defaults to its own source server.
            Assert.Contains("Printer A2-1,127.0.2.5,127.0.0.22,127.0.0.22,,Default,Not started", csv);
            var groupCsv = (await service.Client.GetStringAsync($"api/Download/report/{id}/{groups["Branch"]}/csv")).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            // The group file repeats the full header and keeps only that group's rows.
            Assert.Equal(new[] { csv[0], "Printer B1-1,127.0.2.6,127.0.0.23,127.0.0.29,,Branch,Failed" }, groupCsv);

            // Unknown session and group ids are answered with BadRequest, not NotFound.
            Assert.Equal(HttpStatusCode.BadRequest, (await service.Client.GetAsync("api/Download/report/9999/csv")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await service.Client.GetAsync($"api/Download/report/{id}/9999/csv")).StatusCode);
        }
    }
}
