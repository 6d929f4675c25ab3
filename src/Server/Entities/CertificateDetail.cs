/*
 * Holds one certificate record for a session, linked only by SessionId: its identifying fields,
 * validity window, stored error text, and whether it has been accepted. Id is the primary key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Server.Entities
{
    public class CertificateDetail
    {
        [Key]
        public int Id { get; set; }

        public int SessionId { get; set; }

        public string Thumbprint { get; set; }

        public string Issuer { get; set; }

        public string Subject { get; set; }

        public string SerialNumber { get; set; }

        public DateTime NotBefore { get; set; }

        public DateTime NotAfter { get; set; }

        public string ErrorStrings { get; set; }

        public bool IsAccepted { get; set; }
    }
}
