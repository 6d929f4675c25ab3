/*
 * Runs device migrations against one terminal server, with at most maximumTerminalServerCalls of
 * them at once. EnqueueMigration returns immediately after chaining three steps on the thread
 * pool: a semaphore wait, the migration, and a release. Each migration raises Started, checks that
 * the server is online, authenticates, and claims the device, then reports the outcome through the
 * Succeed or Failed event. One API communicator, created in the constructor with the given
 * credentials, is shared by all runs.
 */
using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Server.Entities;
using Serilog;

namespace Server.BusinessLogic
{
    /// <inheritdoc />
    public class Migrator : IMigrator, IDisposable
    {
        /// <summary>
        /// This is the semaphore's initial count. For example, if 25 migrations are enqueued, 20
        /// run and 5 wait until a slot frees.
        /// </summary>
        private const int maximumTerminalServerCalls = 20;
        /// <inheritdoc />
        public TerminalServer TerminalServer { get; }

        public event MigrationStartDelegate OnMigrationStarted;
        public event MigrationResultDelegate OnMigrationSucceed;
        public event MigrationResultDelegate OnMigrationFailed;

        private readonly ILogger log;
        private readonly SemaphoreSlim concurrencySemaphore;
        private readonly ISqtsApiCommunicator sqtsApiCommunicator;


        /// <inheritdoc />
        public Migrator(ISqtsApiCommunicatorFactory sqtsApiCommunicatorFactory, ILogger logger, TerminalServer terminalServer, string username, string password)
        {
            log = logger.ForContext(typeof(Migrator));
            TerminalServer = terminalServer;

            concurrencySemaphore = new SemaphoreSlim(maximumTerminalServerCalls);

            // Created once, so concurrent runs share this communicator and its credentials.
            sqtsApiCommunicator = sqtsApiCommunicatorFactory.Create(TerminalServer, username, password);
        }

        /// <inheritdoc />
        public void EnqueueMigration(DeviceMigration deviceMigration, CancellationToken cancellationToken)
        {
            log.Debug("Device [{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}] was enqueued to deviceMigration.",
                deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress);

            // The wait is not awaited, so the caller, which holds the manager's lock, is not
            // blocked. The release continuation runs whether StartMigration completed or threw. If
            // the token is already cancelled, the continuations are cancelled instead.
            concurrencySemaphore.WaitAsync(cancellationToken).ContinueWith(t =>
            {
                StartMigration(deviceMigration);
            }, cancellationToken).ContinueWith(t => concurrencySemaphore.Release(), cancellationToken);
        }

        /// <summary>
        /// Start migrating the device of a <see cref="DeviceMigration"/> by executing the <see cref="MigrateDevice"/>
        /// against this <see cref="Entities.TerminalServer"/>.
        /// Reports a failure if the terminal server is not online or the authentication to it fails.
        /// </summary>
        /// <param name="deviceMigration"><see cref="DeviceMigration"/></param>
        private void StartMigration(DeviceMigration deviceMigration)
        {
            // Started is raised before any check, so the manager marks the row InProgress and
            // clears ScheduledAt even when the server then turns out to be offline.
            OnMigrationStarted?.Invoke(deviceMigration);

            // Exceptions from the online check or from authentication are not caught here. They
            // fault the continuation, and no result event is raised.
            if (!sqtsApiCommunicator.IsTerminalServerOnline())
            {
                log.Debug("Terminal server [{Hostname}] is not online", TerminalServer.Host);
                OnMigrationFailed?.Invoke(deviceMigration,
                    $"Terminal server [{deviceMigration.TargetTerminalServer.Host}] is not accessible!");
            }
            else
            {
                log.Debug("Terminal server [{Hostname}] is online", TerminalServer.Host);
                // Authentication is repeated for every migration, not done once per migrator.
                if (sqtsApiCommunicator.AuthenticateToSqtsApi())
                {
                    log.Debug("Authenticated to terminal server [{Hostname}] successfully", TerminalServer.Host);
                    MigrateDevice(deviceMigration);
                }
                else
                {
                    log.Error("Failed to authenticate to terminal server [{Hostname}] (wrong credentials?)", TerminalServer.Host);
                    OnMigrationFailed?.Invoke(deviceMigration,
                        "Wrong credentials to SQTS API.");
                }
            }
        }

        /// <summary>
        /// Migrate a device to a new SPOC by calling <see cref="SqtsApiCommunicator.ClaimOwnership(string)"/>.
        /// Returns an appropriate message as a result.
        /// </summary>
        /// <param name="deviceMigration">The deviceMigration of the migrated device</param>
        private void MigrateDevice(DeviceMigration deviceMigration)
        {
            log.Debug("Migrating device [{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}]",
                    deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress);
            try
            {
                // A false result means the server refused the claim. A thrown exception becomes a
                // Failed event that carries the exception's message.
                var success = sqtsApiCommunicator.ClaimOwnership(deviceMigration.DeviceGuid);
                if (success)
                {
                    // If a Succeed handler throws, for example because saving the result failed,
                    // the catch below raises Failed for the same migration.
                    OnMigrationSucceed?.Invoke(deviceMigration,
                        $"Migration to [{deviceMigration.TargetTerminalServer.Host}] succeeded.");
                }
                else
                {
                    log.Error("Failed to migrate device [{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}]",
                        deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress);
                    OnMigrationFailed?.Invoke(deviceMigration,
                        $"Fail on [{deviceMigration.TargetTerminalServer.Host}] Terminal server side. Check Terminal server log for more info.");
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Failed to migrate device [{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}]",
                    deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress);
                OnMigrationFailed?.Invoke(deviceMigration,
                    $"Exception: {e.Message}");
            }
        }

        public void Dispose()
        {
            concurrencySemaphore?.Dispose();
        }

    }
}
