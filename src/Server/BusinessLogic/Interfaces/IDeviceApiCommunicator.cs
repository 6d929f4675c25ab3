/*
 * Asynchronous queries against the device API: SpoC groups, the SpoCs of a group, the devices and
 * device count of a SpoC, and an authorization check. GetDevicesBySpocProgress reports progress
 * while devices are listed. The factory builds one communicator from a session, host, credentials
 * and URI scheme.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;

namespace Server.BusinessLogic
{
    public interface IDeviceApiCommunicator
    {
        event EventHandler<DevicesCommunicatorProgressEventArgs> GetDevicesBySpocProgress;

        Task<int> GetDeviceCountForSpocAsync(string spocGuid);
        Task<bool> CanSuccessfullyAuthorizeAsync();
        Task<IEnumerable<SpocGroupDto>> GetAllSpocGroupsAsync();
        Task<IEnumerable<SpocDto>> GetSpocsBySpocGroupAsync(string spocGroupGuid);
        Task<IEnumerable<DeviceDto>> GetDevicesBySpocAsync(string spocGuid);
    }

    public interface IDeviceApiCommunicatorFactory
    {
        IDeviceApiCommunicator Create(Session session, string hostname, string username, string password, string uriScheme);
    }
}
