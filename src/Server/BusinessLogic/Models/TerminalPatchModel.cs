/*
 * Data-contract body for a terminal patch, carrying only the IsLeader flag.
 */
using System.Runtime.Serialization;

namespace Server.BusinessLogic.Models
{
    [DataContract]
    public class TerminalPatchModel
    {
        [DataMember]
        public bool IsLeader { get; set; }
    }

}
