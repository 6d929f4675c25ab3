/*
 * Describes one terminal server with its certificate error flag, group id and devices.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Entities;

namespace Server.ViewModels
{
	public class TerminalServerViewModel
	{
		public int? Id { get; set; }
		public string Host { get; set; }
		public bool CertificateError { get; set; }
		public int SpocGroupId { get; set; }
		public List<DeviceViewModel> Devices { get; set; }

		public TerminalServerViewModel() { }

		public TerminalServerViewModel(TerminalServer terminalServer)
		{
			Id = terminalServer.Id;
			Host = terminalServer.Host;
			CertificateError = terminalServer.CertificateError;
			SpocGroupId = terminalServer.SpocGroupId;
			// A migration target lists the devices migrated onto it, and any other server lists
			// its original devices. The chosen collection must be loaded, since a null one throws
			// on Select.
			Devices = (terminalServer.IsMigrationTarget ? terminalServer.MigratedDevices : terminalServer.OriginalDevices)
				.Select(md => new DeviceViewModel(md)).ToList();
		}
	}
}
