/*
 * Entity for a named spoc group that belongs to one session and holds a list of terminal servers.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Server.Entities
{
    public class SpocGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<TerminalServer> TerminalServers { get; set; }
        public Session Session { get; set; }
        public int SessionId { get; set; }
    }
}
