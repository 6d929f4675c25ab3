/*
 * Saves a target, a schedule time, a time-zone offset and a repeat interval per device. It checks
 * that these read back with ScheduledAt in UTC, from the device endpoint and from the session's
 * schedule list. It also covers the repeateach endpoint setting and clearing a repeat, and the
 * errors for an empty list and an unknown device.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class PlanTests
    {
        private readonly ServiceFixture service;

        public PlanTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task TargetScheduleAndRepeatComeBackWithDatesInUtc()
        {
            var id = (int)(await service.SignInAsync("plan", "Upgrade"))["Id"];
            var target = await service.AddTargetAsync(id, (await service.SpocGroupsAsync(id))["Default"], "127.0.0.24");
            var devices = await service.DevicesAsync(id);
            int first = (int)devices["device-a1-1"]["Id"], second = (int)devices["device-a1-2"]["Id"];

            // 10:00 at +02:00 must read back as 08:00Z. The offset 120 is kept as its own field,
            // so a time given in Z comes back unchanged.
            var (status, _) = await service.SendAsync(HttpMethod.Put, "api/Device", new
            {
                Devices = new object[]
                {
                    new { Id = first, TerminalServerToId = target, ScheduledAt = "2030-01-02T10:00:00+02:00", ScheduledAtTimeZoneOffset = 120, RepeatEach = 30 },
                    new { Id = second, TerminalServerToId = target, ScheduledAt = "2030-01-03T08:00:00Z" }
                }
            });
            Assert.Equal(HttpStatusCode.OK, status);
            var device = await service.GetAsync($"api/Device/{first}");
            Assert.Equal("127.0.0.24 2030-01-02T08:00:00Z 120 30",
                $"{device["TerminalServerToName"]} {device["ScheduledAt"]} {device["ScheduledAtTimeZoneOffset"]} {device["RepeatEach"]}");

            // Single throws unless exactly one entry has the device's id. A null field prints as
            // nothing, so "time " means scheduled without a repeat.
            async Task<string> ScheduleOf(int deviceId)
            {
                var schedule = (await service.GetAsync($"api/session/{id}/migration/schedule"))["ScheduleList"].Single(s => (int)s["Id"] == deviceId);
                return $"{schedule["ScheduledAt"]} {schedule["RepeatEach"]}";
            }
            Assert.Equal("2030-01-02T08:00:00Z 30", await ScheduleOf(first));
            Assert.Equal("2030-01-03T08:00:00Z ", await ScheduleOf(second));

            await service.SendAsync(HttpMethod.Put, "api/Device/repeateach", new { Devices = new[] { new { Id = second, RepeatEach = 15 } } });
            Assert.Equal("2030-01-03T08:00:00Z 15", await ScheduleOf(second));
            await service.SendAsync(HttpMethod.Put, "api/Device/repeateach", new { Devices = new[] { new { Id = second } } });
            // The expected " " means that leaving out RepeatEach empties both ScheduledAt and
            // RepeatEach for the device.
            Assert.Equal(" ", await ScheduleOf(second));

            (status, _) = await service.SendAsync(HttpMethod.Put, "api/Device", new { Devices = new object[0] });
            // An empty Devices list is BadRequest rather than a no-op.
            Assert.Equal(HttpStatusCode.BadRequest, status);

            foreach (var path in new[] { "api/Device", "api/Device/repeateach" })
            {
                // An unknown id gives 500 on both endpoints, with the message naming the id in
                // Value.
                var (unknown, body) = await service.SendAsync(HttpMethod.Put, path, new { Devices = new[] { new { Id = 999999, RepeatEach = 5 } } });
                Assert.Equal(HttpStatusCode.InternalServerError, unknown);
                Assert.Equal("Device migration for device [999999] not found", (string)body["Value"]);
            }
        }
    }
}
