/*
 * Provides a device API communicator that answers from fixed in-memory data without contacting any
 * host. The factory ignores all of its arguments and returns a new instance on each call. The
 * instance's group, SPOC and device lists agree with one another: groups map to SPOCs by guid, and
 * each SPOC reports the same device count that its device list contains.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;

namespace Server.BusinessLogic {
    public class DeviceApiCommunicatorTestFactory : IDeviceApiCommunicatorFactory {
        public IDeviceApiCommunicator Create(Session session, string hostname, string username, string password, string uriScheme) {
            return new DeviceApiCommunicatorTest();
        }
    }

    public class DeviceApiCommunicatorTest : IDeviceApiCommunicator {
        /// <summary>
        /// Used both as the count reported for a SPOC and as the number of devices built for it, so
        /// the two calls agree for any guid.
        /// </summary>
        private const int spocCount = 20;

        public event EventHandler<DevicesCommunicatorProgressEventArgs> GetDevicesBySpocProgress;

        public async Task<int> GetDeviceCountForSpocAsync(string spocGuid) {
            return spocCount;
        }

        public async Task<bool> CanSuccessfullyAuthorizeAsync() {
            return true;
        }

        public async Task<IEnumerable<SpocGroupDto>> GetAllSpocGroupsAsync() {
            SpocGroupDto sg0 = new SpocGroupDto {Guid = "id-group-0", Name = "Default"};
            SpocGroupDto sg1 = new SpocGroupDto {Guid = "id-group-1", Name = "Group_1"};
            SpocGroupDto sg2 = new SpocGroupDto {Guid = "id-group-2", Name = "Group_2"};
            SpocGroupDto sg3 = new SpocGroupDto {Guid = "id-group-3", Name = "Group_3"};
            return new[] {sg0, sg1, sg2, sg3};
        }

        public async Task<IEnumerable<SpocDto>> GetSpocsBySpocGroupAsync(string spocGroupUUID) {
            SpocDto spoc01 = new SpocDto {Guid = "id-spoc-01", NetworkAddress = "10.0.13.50"};
            SpocDto spoc02 = new SpocDto {Guid = "id-spoc-02", NetworkAddress = "10.0.13.66"};
            SpocDto spoc11 = new SpocDto {Guid = "id-spoc-11", NetworkAddress = "10.0.13.78"};
            SpocDto spoc12 = new SpocDto {Guid = "id-spoc-12", NetworkAddress = "10.0.13.81"};
            SpocDto spoc21 = new SpocDto {Guid = "id-spoc-21", NetworkAddress = "10.0.13.76"};

            // Group 3 and any unknown guid fall to the default and get an empty array, not null.
            switch (spocGroupUUID) {
                case "id-group-0":
                    return new[] {spoc01, spoc02};
                case "id-group-1":
                    return new[] {spoc11, spoc12};
                case "id-group-2":
                    return new[] {spoc21};
                default:
                    return new SpocDto[0];
            }
        }

        public async Task<IEnumerable<DeviceDto>> GetDevicesBySpocAsync(string spocGuid) {
            List<DeviceDto> devices = new List<DeviceDto>();
            for (int i = 0; i < spocCount; i++) {
                // Device guids and names come from the SPOC guid and the index, so id-spoc-01
                // gives id-spoc-01-0 through id-spoc-01-19. The address suffix comes from the
                // current clock millisecond, so it can change between calls.
                devices.Add(new DeviceDto {
                    Guid = $"{spocGuid}-{i}", Name = $"Printer {i} on {spocGuid}",
                    NetworkAddress = "10.23.2." + DateTime.Now.Millisecond
                });
            }

            return devices;
        }
    }

}
