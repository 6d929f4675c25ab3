/*
 * Downloads the topology CSV of one session, fills some target columns and imports it back, then
 * checks the devices' targets. It also checks that a wrong header is rejected.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class TopologyCsvTests
    {
        private readonly ServiceFixture service;

        public TopologyCsvTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task DownloadedTopologyWithFilledTargetsImportsThem()
        {
            // A second user's session exists too, so the line count of 6 (header plus five
            // devices) shows the download covers only this session.
            await service.SignInAsync("topology2", "Upgrade");
            var id = (int)(await service.SignInAsync("topology", "Upgrade"))["Id"];
            var csv = await service.Client.GetStringAsync($"api/Download/{id}/topology/csv");
            var lines = csv.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Spoc Group Name,Source Terminal Server Host,Device GUID,Device IP,Device Name,Target Terminal Server Host", lines[0]);
            // Text fields are quoted and hosts, GUIDs and IPs are not. An empty target is shown as
            // <host>.
            Assert.Contains("\"Branch\",127.0.0.23,device-b1-1,127.0.2.6,\"Printer B1-1\",<host>", lines);
            Assert.Equal(6, lines.Length);

            // A name that contains a comma stays one quoted field, so the import must honour
            // quotes and not split on every comma.
            Assert.Contains("\"Default\",127.0.0.21,device-a1-4,127.0.2.4,\"Printer A1-4, Hall\",<host>", lines);

            // Rows for a1-1 and a1-4 get host .24, and b1-1 gets .23, its own source host. All
            // other rows keep <host>.
            var filled = string.Join("\n", lines.Select(l => l.Contains("device-a1-1") || l.Contains("device-a1-4") ? l.Replace("<host>", "127.0.0.24")
                : l.Contains("device-b1-1") ? l.Replace("<host>", "127.0.0.23") : l));
            var (status, _) = await service.UploadAsync($"api/Import/{id}/topology/csv", filled);
            Assert.Equal(HttpStatusCode.OK, status);

            var devices = await service.DevicesAsync(id);
            Assert.Equal("127.0.0.24", (string)devices["device-a1-1"]["TerminalServerToName"]);
            Assert.Equal("127.0.0.24", (string)devices["device-a1-4"]["TerminalServerToName"]);
            Assert.Equal("127.0.0.23", (string)devices["device-b1-1"]["TerminalServerToName"]);
            // Filling .23 reuses the existing target and adds no second one. a1-2 kept <host>, so
            // it keeps the .21 target set at sign-in.
            Assert.Single((await service.GetAsync($"api/session/{id}/terminalServer/target"))["TerminalServers"], ts => (string)ts["Host"] == "127.0.0.23");
            Assert.Equal("127.0.0.21", (string)devices["device-a1-2"]["TerminalServerToName"]);

            var (refused, message) = await service.UploadAsync($"api/Import/{id}/topology/csv", filled.Replace("Device GUID", "GUID"));
            Assert.Equal(HttpStatusCode.InternalServerError, refused);
            // Columns are counted from 1, so "Device GUID" is expected at position 3. The quotes
            // are escaped because the message is raw JSON text.
            Assert.Contains("column \\\"Device GUID\\\" expected on position [3]", message);
        }
    }
}
