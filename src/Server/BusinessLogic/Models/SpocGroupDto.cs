/*
 * Holds a SPOC group's identity, name, default flag and optional multicast endpoint, set directly
 * or copied from a dynamic object.
 */
using System;

namespace Server.BusinessLogic.Models
{
    public class SpocGroupDto
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public bool IsDefaultGroup { get; set; }
        public string MulticastAddress { get; set; }
        /// <summary>
        /// The port is nullable, so a group without one holds null rather than zero.
        /// </summary>
        public int? MulticastPort { get; set; }

        public SpocGroupDto() {}

        /// <summary>
        /// Only Guid comes from the top-level id; every other value is read from the nested
        /// attributes.
        /// </summary>
        public SpocGroupDto(dynamic obj)
        {
            Guid = obj.id;
            Name = obj.attributes.name;
            IsDefaultGroup = obj.attributes.defaultGroup;
            MulticastAddress = obj.attributes.multicastAddress;
            MulticastPort = obj.attributes.multicastPort;
        }
    }
}
