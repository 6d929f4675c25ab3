using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class ScheduleTests
    {
        private readonly ServiceFixture service;

        public ScheduleTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task MonitorRunsDueMigrationsAndReschedulesFailedRepeatingOnes()
        {
            var id = (int)(await service.SignInAsync("schedule", "Upgrade"))["Id"];
            var groups = await service.SpocGroupsAsync(id);
            var target = await service.AddTargetAsync(id, groups["Branch"], "127.0.0.24");
            var down = await service.AddTargetAsync(id, groups["Default"], ServiceFixture.NothingListens);
            var devices = await service.DevicesAsync(id);
            int due = (int)devices["device-b1-1"]["Id"], failing = (int)devices["device-a2-1"]["Id"], withoutTarget = (int)devices["device-a1-1"]["Id"];
            // Two seconds leaves time for the PUT below to be stored before the time falls due.
            var soon = DateTime.UtcNow.AddSeconds(2);
            // The device without a target is scheduled too but is not awaited below; only the two
            // with targets are checked.
            await service.SendAsync(HttpMethod.Put, "api/Device", new
            {
                Devices = new object[]
                {
                    new { Id = withoutTarget, TerminalServerToId = (int?)null, ScheduledAt = soon },
                    new { Id = due, TerminalServerToId = target, ScheduledAt = soon },
                    new { Id = failing, TerminalServerToId = down, ScheduledAt = soon, RepeatEach = 60 }
                }
            });

            var migrations = await service.EndedMigrationsAsync(id, due, failing);
            Assert.Equal(3, (int)migrations[due]["MigrationResult"]);
            Assert.Equal(4, (int)migrations[failing]["MigrationResult"]);
            Assert.Contains("Terminal server 127.0.0.24 now owns device device-b1-1", service.StubOutput);

            var schedule = (await service.GetAsync($"api/session/{id}/migration/schedule"))["ScheduleList"].ToDictionary(s => (int)s["Id"]);
            Assert.Null((DateTime?)schedule[due]["ScheduledAt"]);
            // The window is 59 to 60 minutes ahead of the check. For example, a run at 12:00:02
            // reschedules to 13:00:02, and a check at 12:00:10 needs between 12:59:10 and
            // 13:00:10, which leaves up to a minute for the run and the wait.
            Assert.InRange(DateTime.Parse((string)schedule[failing]["ScheduledAt"]).ToUniversalTime(), DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(60));
        }
    }
}
