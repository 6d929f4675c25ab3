/*
 * Holds per-device migration results, along with username and password fields that the
 * entity-based constructor leaves unset.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Entities;

namespace Server.ViewModels
{
	public class MigrationListViewModel
	{
		public List<MigrationViewModel> MigrationList { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		public MigrationListViewModel()
		{
		}

		public MigrationListViewModel(List<DeviceMigration> deviceMigrations)
		{
			// A null list throws here.
			MigrationList = deviceMigrations.Select(dm => new MigrationViewModel(dm)).ToList();
		}
	}
}
