/*
 * Holds the device API settings (domain, port, request timeout and device list page size) as
 * getter-only properties set once in the constructor, so their values cannot change after
 * construction.
 */
using System;
using Server.BusinessLogic.Interfaces;

namespace Server.BusinessLogic
{
    /// <inheritdoc />
    public class DeviceApiConfiguration : IDeviceApiConfiguration
    {
        /// <inheritdoc />
        public string Domain { get; }

        /// <inheritdoc />
        public int Port { get; }

        /// <inheritdoc />
        public TimeSpan RequestTimeout { get; }

        /// <inheritdoc />
        public int DeviceListPageSize { get; }

        public DeviceApiConfiguration(string domain, int port, TimeSpan requestTimeout, int deviceListPageSize)
        {
            Domain = domain;
            Port = port;
            RequestTimeout = requestTimeout;
            DeviceListPageSize = deviceListPageSize;
        }
    }
}
