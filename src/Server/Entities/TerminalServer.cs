using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Server.Entities
{
    public class TerminalServer
    {
        public int Id { get; set; }
        public string SpocGuid { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool CertificateError { get; set; }
        public string Thumbprint { get; set; }

        public SpocGroup SpocGroup { get; set; }
        /// <summary>
        /// Because the type is non-nullable int, every terminal server must belong to a group.
        /// </summary>
        public int SpocGroupId { get; set; }

        public Session Session { get; set; }
        /// <summary>
        /// Nothing here keeps this equal to SpocGroup.SessionId. The two can diverge if they are
        /// set separately.
        /// </summary>
        public int SessionId { get; set; }

        public bool IsMigrationTarget { get; set; }

        /// <summary>
        /// If it is a source TerminalServer, these are the devices which had been migrated away.
        /// </summary>
        [InverseProperty("SourceTerminalServer")]
        public List<DeviceMigration> OriginalDevices { get; set; }

        /// <summary>
        /// If it is a target TerminalServer, these are the devices which have been migrated to it.
        /// </summary>
        [InverseProperty("TargetTerminalServer")]
        public List<DeviceMigration> MigratedDevices { get; set; }
    }
}
