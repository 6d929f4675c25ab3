/*
 * One topology CSV row held as six strings. It is filled by the CSV parser or built from a
 * DeviceMigration.
 */
using Server.Entities;

namespace Server.BusinessLogic.Models
{
    public class TopologyItemDto
    {
        public string SpocGroupName { get; set; }
        public string SourceTerminalServerHost { get; set; }
        public string TargetTerminalServerHost { get; set; }
        public string DeviceGuid { get; set; }
        public string DeviceHost { get; set; }
        public string DeviceName { get; set; }

        public TopologyItemDto()
        {
        }

        /// <summary>
        /// SourceTerminalServer and its SpocGroup are dereferenced directly and must be set; when
        /// there is no target server, TargetTerminalServerHost is left null.
        /// </summary>
        public TopologyItemDto(DeviceMigration dm)
        {
            DeviceGuid = dm.DeviceGuid;
            DeviceHost = dm.DeviceNetworkAddress;
            DeviceName = dm.DeviceName;
            SpocGroupName = dm.SourceTerminalServer.SpocGroup.Name;
            SourceTerminalServerHost = dm.SourceTerminalServer.Host;
            TargetTerminalServerHost = dm.TargetTerminalServer?.Host;
        }
    }
}
