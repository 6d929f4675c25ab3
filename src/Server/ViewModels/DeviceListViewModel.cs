/*
 * Wraps a list of device view models built from device migration records.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Entities;

namespace Server.ViewModels
{
	public class DeviceListViewModel
	{
		public List<DeviceViewModel> Devices { get; set; }

		private DeviceListViewModel()
		{

		}

		public DeviceListViewModel(IEnumerable<DeviceMigration> deviceMigration)
		{
			// A null source gives an empty list rather than null.
			Devices = deviceMigration == null ? new List<DeviceViewModel>() :
				deviceMigration.Select(dm => new DeviceViewModel(dm)).ToList();
		}
	}
}
