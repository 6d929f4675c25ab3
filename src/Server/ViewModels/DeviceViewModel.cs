/*
 * Flattens one device migration record into a form the web API sends, adding the host names of its
 * source and target terminal servers. The public parameterless constructor also lets a serializer
 * or model binder create an instance without an entity.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Server.Entities;

namespace Server.ViewModels
{
	public class DeviceViewModel
	{
		public int Id { get; set; }
		public int SessionId { get; set; }
		public string DeviceGuid { get; set; }
		public string DeviceName { get; set; }
		public string DeviceNetworkAddress { get; set; }
		public int TerminalServerFromId { get; set; }
		public string TerminalServerFromName { get; set; }
		public int? TerminalServerToId { get; set; }
		public string TerminalServerToName { get; set; }
		public DateTime? ScheduledAt { get; set; }
		public int? ScheduledAtTimeZoneOffset { get; set; }
		public int? RepeatEach { get; set; }
		public int? SpocGroupId { get; set; }
		public DeviceViewModel() { }

		public DeviceViewModel(DeviceMigration deviceMigration)
		{
			Id = deviceMigration.Id;
			SessionId = deviceMigration.SessionId;
			DeviceGuid = deviceMigration.DeviceGuid;
			DeviceName = deviceMigration.DeviceName;
			DeviceNetworkAddress = deviceMigration.DeviceNetworkAddress;
			TerminalServerFromId = deviceMigration.SourceTerminalServerId;
			// Host names come from navigation properties and are null when the related server
			// isn't loaded, while its id is still copied.
			TerminalServerFromName = deviceMigration.SourceTerminalServer?.Host;
			TerminalServerToId = deviceMigration.TargetTerminalServerId;
			TerminalServerToName = deviceMigration.TargetTerminalServer?.Host;
			// The group is taken from the source server, not the target, and is null when the
			// source server isn't loaded.
			SpocGroupId = deviceMigration.SourceTerminalServer?.SpocGroupId;
			ScheduledAt = deviceMigration.ScheduledAt;
			ScheduledAtTimeZoneOffset = deviceMigration.ScheduledAtTimeZoneOffset;
			// The repeat interval is sent as whole minutes, so 90.5 minutes truncates to 90 on the
			// cast; no interval stays null.
			RepeatEach = (int?)deviceMigration.RepeatEach?.TotalMinutes;
		}
	}
}
