/*
 * Reads and edits device migrations over HTTP. GetById loads one migration with its source and
 * target terminal servers. Put applies target, schedule and repeat-interval changes to a batch,
 * while RepeatEach updates only the repeat interval and reschedules failed migrations. Both batch
 * endpoints edit tracked entities one at a time and call SaveChanges once at the end, so a lookup
 * failure or an unknown Id on any device returns early and nothing from that request is saved.
 * Errors go out through the base error result, which is HTTP 500 with a status in the body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Server.Entities;
using Server.ViewModels;
using System;
using System.Linq;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class DeviceController : BaseController
    {
        private readonly EntityContext entityContext;
        private readonly ILogger log;

        public DeviceController(EntityContext entityContext, ILogger logger)
        {
            this.log = logger.ForContext<DeviceController>();
            this.entityContext = entityContext;
        }

        [HttpGet("{deviceId}")]
        public IActionResult GetById(int deviceId)
        {
            try
            {
                // Single throws when no migration has this Id, so an unknown Id ends in the catch
                // with an error result rather than a 404.
                var device = this.entityContext.DeviceMigrations
                    .Include(dm => dm.TargetTerminalServer)
                    .Include(dm => dm.SourceTerminalServer)
                    .Single(dm => dm.Id == deviceId);

                return OkResult(new DeviceViewModel(device));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while getting device migration for device [{Id}]", deviceId);
                return this.ErrorResult($"Error while getting device [{deviceId}]");
            }
        }

        [HttpPut]
        public IActionResult Put([FromBody] DeviceListViewModel deviceListVm)
        {
            // An empty Devices list is rejected as well as a missing one, so a successful call
            // always processed at least one migration.
            if (deviceListVm == null || deviceListVm.Devices == null || !deviceListVm.Devices.Any())
            {
                log.Error("Device list VM is null or empty");
                return this.BadRequest("Device list VM is null or empty");
            }

            try
            {
                foreach (var deviceVm in deviceListVm.Devices)
                {
                    DeviceMigration device = null;
                    try
                    {
                        // The terminal servers are included so the tracked entity carries its
                        // current navigation values when they are reassigned below.
                        device = entityContext.DeviceMigrations
                            .Include(dm => dm.SourceTerminalServer)
                            .Include(dm => dm.TargetTerminalServer)
                            .SingleOrDefault(dm => dm.Id == deviceVm.Id);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // SingleOrDefault throws InvalidOperationException only when more than one
                        // row has the Id, and that aborts the whole batch before anything is
                        // saved.
                        log.Error(ex, "Error while getting device migration for device [{Id}]", deviceVm.Id);
                        return this.ErrorResult($"Error while getting device migration for device [{deviceVm.Id}]");
                    }

                    if (device == null)
                    {
                        log.Error("Device migration for device [{Id}] not found", deviceVm.Id);
                        return this.ErrorResult($"Device migration for device [{deviceVm.Id}] not found");
                    }

                    // The target changes only when the requested id differs from the stored one.
                    // Any such change, including a change to no target, resets the migration
                    // result to NotStarted and clears its message.
                    if (deviceVm.TerminalServerToId != device.TargetTerminalServerId)
                    {
                        if (deviceVm.TerminalServerToId != null)
                        {
                            // The requested server must exist and be flagged as a migration
                            // target. An id that points to a source server or to nothing finds no
                            // match, and the device is left with no target.
                            var targetTerminalServer = entityContext.TerminalServers.SingleOrDefault(ts => ts.Id == deviceVm.TerminalServerToId && ts.IsMigrationTarget);
                            if (targetTerminalServer == null)
                            {
                                device.TargetTerminalServerId = null;
                            }
                            else
                            {
                                device.TargetTerminalServerId = targetTerminalServer.Id;
                            }

                            device.TargetTerminalServer = targetTerminalServer;
                        }
                        else
                        {
                            device.TargetTerminalServer = null;
                        }

                        device.MigrationResult = MigrationResult.NotStarted;
                        device.MigrationResultMessage = null;
                    }

                    // A difference in either the time or its offset rewrites both, so the two stay
                    // paired.
                    if (deviceVm.ScheduledAt != device.ScheduledAt || deviceVm.ScheduledAtTimeZoneOffset != device.ScheduledAtTimeZoneOffset)
                    {
                        // ToUniversalTime leaves a UTC value as it is and treats an unspecified or
                        // local value as server local time; a null ScheduledAt stays null.
                        device.ScheduledAt = deviceVm.ScheduledAt?.ToUniversalTime();
                        device.ScheduledAtTimeZoneOffset = deviceVm.ScheduledAtTimeZoneOffset;
                    }

                    // RepeatEach arrives as a count of minutes: 90 becomes a TimeSpan of 1h30m,
                    // and a missing value clears the repeat.
                    if (deviceVm.RepeatEach.HasValue)
                    {
                        device.RepeatEach = TimeSpan.FromMinutes(deviceVm.RepeatEach.Value);
                    }
                    else
                    {
                        device.RepeatEach = null;
                    }
                }

                // A single SaveChanges commits every device edit together, and an exception here
                // reaches the outer catch.
                entityContext.SaveChanges();

                return Ok();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error occurred while updating device migrations");
                return this.ErrorResult(ex.Message);
            }
        }

        /// <summary>
        /// This narrower batch update touches only RepeatEach and ScheduledAt, and it loads no
        /// terminal servers because none are changed.
        /// </summary>
        [HttpPut("repeateach")]
        public IActionResult RepeatEach([FromBody] DeviceListViewModel deviceListVm)
        {
            if (deviceListVm == null || deviceListVm.Devices == null || !deviceListVm.Devices.Any())
            {
                log.Error("Device list VM is null or empty");
                return this.BadRequest("Device list VM is null or empty");
            }

            try
            {
                foreach (var deviceVm in deviceListVm.Devices)
                {
                    DeviceMigration device = null;
                    try
                    {
                        device = entityContext.DeviceMigrations.SingleOrDefault(dm => dm.Id == deviceVm.Id);
                    }
                    catch (InvalidOperationException ex)
                    {
                        log.Error(ex, "Error while getting device migration for device [{Id}]", deviceVm.Id);
                        return this.ErrorResult($"Error while getting device migration for device [{deviceVm.Id}]");
                    }

                    if (device == null)
                    {
                        log.Error("Device migration for device [{Id}] not found", deviceVm.Id);
                        return this.ErrorResult($"Device migration for device [{deviceVm.Id}] not found");
                    }

                    if (deviceVm.RepeatEach.HasValue)
                    {
                        device.RepeatEach = TimeSpan.FromMinutes(deviceVm.RepeatEach.Value);

                        // A failed migration is rescheduled one interval from now in UTC:
                        // RepeatEach 30 at 14:00 UTC gives a ScheduledAt of 14:30 UTC. Migrations
                        // with other results keep their schedule.
                        if (device.MigrationResult == MigrationResult.Failed)
                        {
                            device.ScheduledAt = DateTime.UtcNow + device.RepeatEach.Value;
                        }
                    }
                    else
                    {
                        // Removing the repeat also drops any schedule, whatever the migration's
                        // result.
                        device.RepeatEach = null;
                        device.ScheduledAt = null;
                    }
                }

                entityContext.SaveChanges();

                return Ok();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error occurred while updating device migrations");
                return this.ErrorResult(ex.Message);
            }
        }
    }
}
