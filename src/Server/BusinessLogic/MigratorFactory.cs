/*
 * Builds a new Migrator for each call, passing the communicator factory and logger through. Every
 * call yields a separate migrator with its own semaphore and communicator, so a caller that wants
 * one migrator per server must cache the result.
 */
using Server.Entities;
using Serilog;

namespace Server.BusinessLogic
{
    /// <inheritdoc />
    public class MigratorFactory : IMigratorFactory
    {
        private readonly ISqtsApiCommunicatorFactory sqtsApiCommunicatorFactory;
        private readonly ILogger log;

        /// <inheritdoc />
        public MigratorFactory(ISqtsApiCommunicatorFactory sqtsApiCommunicatorFactory, ILogger logger)
        {
            this.sqtsApiCommunicatorFactory = sqtsApiCommunicatorFactory;
            log = logger;
        }

        /// <inheritdoc />
        public IMigrator Create(TerminalServer terminalServer, string username, string password)
        {
            return new Migrator(sqtsApiCommunicatorFactory, log, terminalServer, username, password);
        }
    }
}
