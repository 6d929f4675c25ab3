/*
 * Entity row recording a progress percentage for one session and one kind of operation, keyed by
 * Id.
 */
using System.ComponentModel.DataAnnotations;

namespace Server.Entities
{
    public class OperationProgress
    {
        public const string SessionUpdate = "session-update";

        [Key]
        public int Id { get; set; }
        public int SessionId { get; set; }
        public string Kind { get; set; }
        public int ProgressPercent { get; set; }
    }
}
