/*
 * Reduces a device migration to its id, scheduled time and repeat interval.
 */
using System;
using Server.Entities;

namespace Server.ViewModels
{
	public class MigrationScheduleViewModel
	{
		public int Id { get; set; }
		public DateTime? ScheduledAt { get; set; }
		public int? RepeatEach { get; set; }

		public MigrationScheduleViewModel()
		{
		}

		public MigrationScheduleViewModel(DeviceMigration deviceMigration)
		{
			Id = deviceMigration.Id;
			ScheduledAt = deviceMigration.ScheduledAt;
			// The interval is converted to whole minutes and any fraction is truncated; null stays
			// null.
			RepeatEach = (int?)deviceMigration.RepeatEach?.TotalMinutes;
		}
	}
}
