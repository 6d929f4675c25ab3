/*
 * Reports the outcome of one device migration: its id, result value and result message, each
 * copied from the entity.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class MigrationViewModel
	{
		public int Id { get; set; }
		public MigrationResult MigrationResult { get; set; }
		public string MigrationResultMessage { get; set; }

		public MigrationViewModel()
		{
		}

		public MigrationViewModel(DeviceMigration deviceMigration)
		{
			Id = deviceMigration.Id;
			MigrationResult = deviceMigration.MigrationResult;
			MigrationResultMessage = deviceMigration.MigrationResultMessage;
		}
	}
}
