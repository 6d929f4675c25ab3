/*
 * Runs scheduled device migrations in the background and routes each one to a migrator for its
 * target terminal server. StartMonitor launches a loop that runs once a second in a fresh DI
 * scope: it reschedules repeatable failures, loads the migrations that are due, and passes them to
 * EnqueueMigrations. EnqueueMigrations marks each one Waiting, saves it, and hands it to the
 * migrator for its target server. Migrator events then move each record to InProgress, Success or
 * Failed and save it in a scope of its own. One cancellation token, cancelled in Dispose, stops
 * the loop and is passed to every enqueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Server.Entities;
using Serilog;

namespace Server.BusinessLogic
{
    /// <inheritdoc />
    public class MigrationManager : IMigrationManager, IDisposable
    {
        private readonly IMigratorFactory migratorFactory;
        private readonly IServiceProvider serviceProvider;
        private Task monitor;
        /// <summary>
        /// Holds at most one migrator per target terminal server id. It is only read and extended
        /// inside EnqueueMigrations and Dispose, and both do so under locker.
        /// </summary>
        private readonly List<IMigrator> migratorsList = new List<IMigrator>();
        /// <summary>
        /// Shared by the monitor task, its delay and every migrator enqueue, so cancelling it in
        /// Dispose stops both the loop and the queued migrations that are still waiting for a slot.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly ILogger log;
        private readonly TimeSpan monitorSleepTime = TimeSpan.FromSeconds(1);
        private readonly object locker = new object();

        /// <inheritdoc />
        public MigrationManager(IMigratorFactory migratorFactory, IServiceProvider serviceProvider, ILogger logger)
        {
            log = logger.ForContext(typeof(MigrationManager));
            this.migratorFactory = migratorFactory;
            this.serviceProvider = serviceProvider;

            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <inheritdoc />
        public void StartMonitor(string username, string password)
        {
            // Starting while the previous monitor task has not completed would run two loops over
            // the same rows, so the call only logs a warning. A task that has completed or faulted
            // is replaced.
            if (monitor != null && (!monitor.IsCompleted ||
                monitor.Status == TaskStatus.Running ||
                monitor.Status == TaskStatus.WaitingToRun ||
                monitor.Status == TaskStatus.WaitingForActivation))
            {
                log.Warning("Migrations monitor already running.");
                return;
            }

            // The loop captures these credentials and uses them for every migrator it creates.
            monitor = Task.Run(() => MonitorMigrations(username, password), cancellationTokenSource.Token);
        }

        /// <inheritdoc />
        public void EnqueueMigrations(List<DeviceMigration> deviceMigrations, string username, string password)
        {
            lock (locker)
            {
                log.Debug("Adding device migrations to queue.");
                try
                {
                    // A row whose state is already Waiting or InProgress is skipped, so it is not
                    // queued twice. Every other row is saved as Waiting before its migrator
                    // receives it, which keeps it out of the next monitor query.
                    foreach (var m in deviceMigrations
                        .Where(dm => dm.MigrationResult != MigrationResult.Waiting &&
                                     dm.MigrationResult != MigrationResult.InProgress))
                    {
                        SetMigrationToWaiting(m);
                        var migrator = GetMigrator(username, password,
                            m);
                        migrator.EnqueueMigration(m, cancellationTokenSource.Token);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Failed to enqueue device deviceMigration.");
                    // Migrations enqueued before the failing one stay in their queues. When the
                    // monitor loop is the caller, it catches and logs this exception.
                    throw;
                }
            }
        }

        private async Task MonitorMigrations(string username, string password)
        {
            log.Information("Migrations monitor started.");
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                // A new scope on each pass gives a fresh EntityContext, so rows saved by migrator
                // events in other scopes are read again from the database.
                using (var serviceScope = serviceProvider.CreateScope())
                {
                    try
                    {
                        var context = serviceScope.ServiceProvider.GetService<EntityContext>();
                        RescheduleFailedMigrations(context);
                        // The target server is loaded with each row because GetMigrator passes it
                        // to the factory and Migrator reads its Host. A row is due when
                        // ScheduledAt is before the current UTC time, a target server id is set,
                        // and the row is neither Waiting nor InProgress.
                        var migrationsToRun = context.DeviceMigrations.Include(dm => dm.SourceTerminalServer)
                            .Include(dm => dm.TargetTerminalServer)
                            .Include(dm => dm.Session)
                            .Where(dm =>
                                dm.ScheduledAt != null && dm.ScheduledAt < DateTime.UtcNow &&
                                dm.TargetTerminalServerId != null &&
                                dm.MigrationResult != MigrationResult.Waiting &&
                                dm.MigrationResult != MigrationResult.InProgress).ToList();
                        if (migrationsToRun.Count > 0)
                        {
                            EnqueueMigrations(migrationsToRun, username, password);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are only logged, so one bad pass does not end the loop.
                        log.Error(ex, "Failed to check scheduled migrations.");
                    }

                    // Cancelling the token interrupts the delay, so Dispose does not wait out the
                    // full second.
                    await Task.Delay(monitorSleepTime, cancellationTokenSource.Token);
                }
            }

            log.Information("Migrations monitor stopped.");
        }

        private void RescheduleFailedMigrations(EntityContext context)
        {
            // Gives a next attempt time to Failed rows that have a RepeatEach but no ScheduledAt.
            // Failures without a RepeatEach stay unscheduled and the loop does not retry them.
            context.DeviceMigrations.Where(dm => dm.ScheduledAt == null && dm.RepeatEach != null &&
                                                 dm.MigrationResult == MigrationResult.Failed).ToList()
                .ForEach(RescheduleMigration);

            // The rows are tracked by this context, so this writes their new ScheduledAt before
            // the due query runs later in the same pass.
            context.SaveChanges();
        }

        private void RescheduleMigration(DeviceMigration deviceMigration)
        {
            if (deviceMigration.RepeatEach != null)
            {
                // The next attempt is the current UTC time plus RepeatEach; for example, a failure
                // at 12:00 with a ten-minute RepeatEach gives 12:10, and the first monitor pass
                // after 12:10 runs it again. This method only sets the value, and the caller saves
                // it.
                var deviceMigrationAttempt = DateTime.UtcNow + deviceMigration.RepeatEach;
                log.Debug(
                    "Scheduling deviceMigration attempt for device " +
                    "[{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}] at [{Date}].",
                    deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress,
                    deviceMigrationAttempt);
                deviceMigration.ScheduledAt = deviceMigrationAttempt;
            }
        }

        private IMigrator GetMigrator(string username, string password,
            DeviceMigration deviceMigration)
        {
            // SingleOrDefault throws if two migrators share a server id. A migrator is only
            // created when none is found, and always under locker, so no second one is added for
            // the same id.
            var migrator = migratorsList.SingleOrDefault(m =>
                m.TerminalServer.Id == deviceMigration.TargetTerminalServerId);
            if (migrator == null)
            {
                log.Debug("Created new migrator for terminal server [{TargetTerminalServer}].",
                    deviceMigration.TargetTerminalServer);
                // A migrator keeps the credentials from the first call for its server. Later calls
                // with other credentials reuse it unchanged.
                migrator = migratorFactory.Create(deviceMigration.TargetTerminalServer, username, password);
                // The handlers are subscribed once here and removed in Dispose. They run on the
                // migrator's thread-pool continuations, not under locker.
                migrator.OnMigrationStarted += Migrator_OnMigrationStarted;
                migrator.OnMigrationSucceed += Migrator_OnMigrationSucceed;
                migrator.OnMigrationFailed += Migrator_OnMigrationFailed;
                migratorsList.Add(migrator);
            }

            return migrator;
        }

        private void Migrator_OnMigrationFailed(DeviceMigration deviceMigration, string message)
        {
            // The failure is saved with its message and, when RepeatEach is set, with a new
            // ScheduledAt, so the monitor retries it once it is due. Without a RepeatEach,
            // ScheduledAt stays null, as the start handler left it.
            deviceMigration.MigrationResult = MigrationResult.Failed;
            deviceMigration.MigrationResultMessage = message;

            RescheduleMigration(deviceMigration);
            SaveMigrationResult(deviceMigration);
        }

        private void Migrator_OnMigrationSucceed(DeviceMigration deviceMigration, string message)
        {
            deviceMigration.MigrationResult = MigrationResult.Success;
            deviceMigration.MigrationResultMessage = message;
            // Clearing the schedule and its offset keeps the monitor from running this device
            // again.
            deviceMigration.ScheduledAt = null;
            deviceMigration.ScheduledAtTimeZoneOffset = null;

            SaveMigrationResult(deviceMigration);
        }

        private void Migrator_OnMigrationStarted(DeviceMigration deviceMigration)
        {
            deviceMigration.MigrationResult = MigrationResult.InProgress;
            deviceMigration.MigrationResultMessage = null;
            // Clearing ScheduledAt when the run starts means a failed run only gets a new time
            // through RescheduleMigration.
            deviceMigration.ScheduledAt = null;

            SaveMigrationResult(deviceMigration);
        }

        private void SetMigrationToWaiting(DeviceMigration deviceMigration)
        {
            deviceMigration.MigrationResult = MigrationResult.Waiting;

            SaveMigrationResult(deviceMigration);
        }

        private void SaveMigrationResult(DeviceMigration deviceMigration)
        {
            log.Debug("Updating deviceMigration status for device " +
                      "[{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}].",
                deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress);
            using (var serviceScope = serviceProvider.CreateScope())
            {
                try
                {
                    var context = serviceScope.ServiceProvider.GetService<EntityContext>();
                    // Update attaches the entity and marks it modified, so the whole row is
                    // written even though it was loaded in a different scope.
                    context.Update(deviceMigration);
                    context.SaveChanges();
                }
                catch (Exception e)
                {
                    log.Error(e, "Failed to update deviceMigration status for device " +
                                 "[{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}].",
                        deviceMigration.DeviceGuid, deviceMigration.DeviceName, deviceMigration.DeviceNetworkAddress);
                    // The rethrow reaches whoever changed the state: EnqueueMigrations for
                    // Waiting, or the migrator that raised the event.
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Cancelling first stops the loop and the pending migrator waits before the migrators
            // are torn down.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            lock (locker)
            {
                // The handlers are removed before disposal, so a run that is still finishing no
                // longer updates rows through this manager.
                foreach (IMigrator migrator in migratorsList)
                {
                    migrator.OnMigrationStarted -= Migrator_OnMigrationStarted;
                    migrator.OnMigrationSucceed -= Migrator_OnMigrationSucceed;
                    migrator.OnMigrationFailed -= Migrator_OnMigrationFailed;
                    migrator.Dispose();
                }
            }
        }
    }
}
