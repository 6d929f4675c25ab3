/*
 * Holds one SPOC's identifiers, name, description and network address, either set property by
 * property or copied from a dynamic object.
 */
using System;

namespace Server.BusinessLogic.Models
{
    public class SpocDto
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string NetworkAddress { get; set; }
        public string SpocGuid { get; set; }

        public SpocDto() {}

        /// <summary>
        /// Guid comes from the top-level id, while SpocGuid comes from attributes.guid, so the two
        /// can differ.
        /// </summary>
        public SpocDto(dynamic obj)
        {
            Guid = obj.id;
            Name = obj.attributes.name;
            Description = obj.attributes.description;
            NetworkAddress = obj.attributes.networkAddress;
            SpocGuid = obj.attributes.guid;
        }
    }
}
