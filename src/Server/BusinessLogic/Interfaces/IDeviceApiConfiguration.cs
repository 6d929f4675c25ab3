/*
 * Read-only settings: a domain, a port, a request timeout and a device list page size.
 */
using System;

namespace Server.BusinessLogic.Interfaces
{
    public interface IDeviceApiConfiguration
    {
        string Domain { get; }
        int Port { get; }
        TimeSpan RequestTimeout { get; }
        int DeviceListPageSize { get; }
    }
}
