using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class BrowseTests
    {
        private readonly ServiceFixture service;

        public BrowseTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static string[] Servers(JToken list) => list["TerminalServers"]
            .Select(ts => $"{ts["Host"]}: {string.Join(" ", ts["Devices"].Select(d => (string)d["DeviceGuid"]))}").ToArray();

        [Fact]
        public async Task EveryGetAnswersTheLoadedTopology()
        {
            var id = (int)(await service.SignInAsync("browse", "Upgrade"))["Id"];
            var groups = await service.SpocGroupsAsync(id);
            Assert.Equal("Default", (string)(await service.GetAsync($"api/SpocGroup/{groups["Default"]}"))["Name"]);

            // No target has been added yet, so the target listing must equal the source listing.
            // Each device's target is its own source, as the last assertion shows with
            // TerminalServerToName equal to TerminalServerFromName.
            var expected = new[] { "127.0.0.21: device-a1-1 device-a1-2 device-a1-4", "127.0.0.22: device-a2-1", "127.0.0.23: device-b1-1" };
            var sources = await service.GetAsync($"api/session/{id}/terminalServer/source");
            Assert.Equal(expected, Servers(sources));
            Assert.Equal(expected, Servers(await service.GetAsync($"api/session/{id}/terminalServer/target")));
            // The Default group owns the first two hosts and the Branch group the third, so
            // per-group lists are slices of the session-wide one.
            Assert.Equal(expected.Take(2), Servers(await service.GetAsync($"api/SpocGroup/{groups["Default"]}/sourceTerminalServer")));
            Assert.Equal(expected.Skip(2), Servers(await service.GetAsync($"api/SpocGroup/{groups["Branch"]}/targetTerminalServer")));
            Assert.Equal(new[] { "device-b1-1" },
                (await service.GetAsync($"api/SpocGroup/{groups["Branch"]}/device"))["Devices"].Select(d => (string)d["DeviceGuid"]));

            var source = sources["TerminalServers"][0];
            var server = await service.GetAsync($"api/TerminalServer/{source["Id"]}");
            Assert.Equal(expected[0], $"{server["Host"]}: {string.Join(" ", server["Devices"].Select(d => (string)d["DeviceGuid"]))}");
            var device = source["Devices"][0];
            // The first device's target is its own source host, so the target's device list holds
            // the same three devices.
            var targetDevices = (await service.GetAsync($"api/TerminalServer/{device["TerminalServerToId"]}/device"))["Devices"];
            Assert.Equal(3, targetDevices.Count());

            var byId = await service.GetAsync($"api/Device/{device["Id"]}");
            Assert.Equal("device-a1-1 Printer A1-1 127.0.2.1 127.0.0.21 127.0.0.21",
                $"{byId["DeviceGuid"]} {byId["DeviceName"]} {byId["DeviceNetworkAddress"]} {byId["TerminalServerFromName"]} {byId["TerminalServerToName"]}");
        }
    }
}
