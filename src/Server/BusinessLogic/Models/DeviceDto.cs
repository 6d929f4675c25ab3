using System;
using System.ComponentModel.DataAnnotations;

namespace Server.BusinessLogic.Models
{
    /// <summary>
    /// Device as returned by the API.
    /// </summary>
    public class DeviceDto
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string NetworkAddress { get; set; }

        /// <summary>
        /// Parameterless constructor used by deserializer
        /// </summary>
        public DeviceDto()
        {

        }

        /// <summary>
        /// Constructor reading a dynamic API object with an id and attributes
        /// </summary>
        /// <param name="obj">Object holding id and attributes of the device</param>
        public DeviceDto(dynamic obj)
        {
            // The Guid comes from the top-level id; every other field is read from the nested
            // attributes object.
            this.Guid = obj.id;
            this.Name = obj.attributes.name;
            this.Description = obj.attributes.description;
            this.NetworkAddress = obj.attributes.networkAddress;
        }
    }
}
