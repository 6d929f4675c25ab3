/*
 * Creates device API communicators. Each Create call returns a new DeviceApiCommunicator built
 * from that call's session, host name, credentials and URI scheme. The certificate validator
 * factory, device API configuration and logger are held by this factory and passed to every
 * communicator it creates.
 */
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;
using Serilog;

namespace Server.BusinessLogic
{
    /// <inheritdoc />
    public class DeviceApiCommunicatorFactory : IDeviceApiCommunicatorFactory
    {
        private readonly ILogger log;
        private readonly ICertificateValidatorFactory certValidatorFactory;
        private readonly IDeviceApiConfiguration deviceApiConfiguration;

        public DeviceApiCommunicatorFactory(
            ICertificateValidatorFactory certValidatorFactory,
            IDeviceApiConfiguration deviceApiConfiguration,
            ILogger logger)
        {
            log = logger;
            this.certValidatorFactory = certValidatorFactory;
            this.deviceApiConfiguration = deviceApiConfiguration;
        }

        /// <inheritdoc />
        public IDeviceApiCommunicator Create(Session session, string hostname, string username, string password, string uriScheme)
        {
            return new DeviceApiCommunicator(session, hostname, username, password, uriScheme, certValidatorFactory,
                deviceApiConfiguration, log);
        }
    }
}
