/*
 * Describes one device moving from a required source terminal server to an optional target within
 * a session, with its result, message, optional schedule and repeat interval.
 */
using System;

namespace Server.Entities
{
    public class DeviceMigration
    {
        public int Id { get; set; }

        public string DeviceNetworkAddress { get; set; }

        public string DeviceName { get; set; }

        public string DeviceGuid { get; set; }

        public MigrationResult MigrationResult { get; set; }

        public string MigrationResultMessage { get; set; }

        public DateTime? ScheduledAt { get; set; }

        public int? ScheduledAtTimeZoneOffset { get; set; }

        public TimeSpan? RepeatEach { get; set; }

        public int SessionId { get; set; }
        
        public Session Session { get; set; }
        
        public int SourceTerminalServerId { get; set; }
        
        public TerminalServer SourceTerminalServer { get; set; }
        
        /// <summary>
        /// Nullable, so a row can be stored with no target server; the model snapshot maps this as
        /// an optional relationship.
        /// </summary>
        public int? TargetTerminalServerId { get; set; }
        
        public TerminalServer TargetTerminalServer { get; set; }
    }
}
