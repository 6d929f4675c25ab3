/*
 * Builds the list of schedule entries from device migrations.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Entities;

namespace Server.ViewModels
{
	public class MigrationScheduleListViewModel
	{
		public List<MigrationScheduleViewModel> ScheduleList { get; set; }

		public MigrationScheduleListViewModel(IEnumerable<DeviceMigration> deviceMigrations)
		{
			// A null sequence throws here, unlike DeviceListViewModel, which substitutes an empty
			// list.
			ScheduleList = deviceMigrations.Select(dm => new MigrationScheduleViewModel(dm)).ToList();
		}

		public MigrationScheduleListViewModel()
		{
		}
	}
}
