/*
 * Entity for a session and the device migrations, spoc groups and terminal servers it owns.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Server.Entities
{
    public class Session
    {
        public int Id { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Not mapped, so the value is kept only on the in-memory object and is never stored.
        /// </summary>
        [NotMapped]
        public string Password { get; set; }
        public string Hostname { get; set; }

        public List<DeviceMigration> DeviceMigrations { get; set; }
        public List<SpocGroup> SpocGroups { get; set; }
        public List<TerminalServer> TerminalServers { get; set; }
        public MigrationTypeEnum MigrationType { get; set; }
    }
}
