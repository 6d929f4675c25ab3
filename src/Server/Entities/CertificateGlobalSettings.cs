/*
 * Stores, for a SessionId, a single flag that says whether all certificate errors are ignored.
 */
using System.ComponentModel.DataAnnotations;

namespace Server.Entities
{
    public class CertificateGlobalSettings
    {
        [Key]
        public int Id { get; set; }

        public int SessionId { get; set; }

        public bool IgnoreAllCertificateErrors { get; set; }
    }
}
