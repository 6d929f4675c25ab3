/*
 * Exposes HTTP endpoints to read, add and delete terminal servers stored in the EntityContext. A
 * server with IsMigrationTarget set holds its devices in MigratedDevices, and a source server
 * holds them in OriginalDevices. The device listing picks the collection by that flag. Post adds
 * new target servers under existing SPOC groups and saves them in a single SaveChanges call, only
 * after every item passes its checks. Exceptions are logged with the requested id and returned
 * through ErrorResult.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Server.Configuration;
using Server.Entities;
using Server.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class TerminalServerController : BaseController
    {
        private readonly EntityContext entityContext;
        private readonly ILogger log;

        public TerminalServerController(EntityContext entityContext, ILogger logger)
        {
            log = logger.ForContext<TerminalServerController>();
            this.entityContext = entityContext;
        }

        [HttpGet("{terminalServerId}")]
        public IActionResult Get(int terminalServerId)
        {
            try
            {
                // Loads both device collections and, for each device migration in them, both its
                // source and its target server, so the view model can show each move from either
                // end. Include is repeated because each ThenInclude chain starts from its own
                // Include.
                var terminalServer = entityContext.TerminalServers
                    .Include(ts => ts.MigratedDevices)
                    .ThenInclude(md => md.TargetTerminalServer)
                    .Include(ts => ts.MigratedDevices)
                    .ThenInclude(md => md.SourceTerminalServer)
                    .Include(ts => ts.OriginalDevices)
                    .ThenInclude(md => md.TargetTerminalServer)
                    .Include(ts => ts.OriginalDevices)
                    .ThenInclude(md => md.SourceTerminalServer)
                    .SingleOrDefault(ts => ts.Id == terminalServerId);

                return OkResult(new TerminalServerViewModel(terminalServer));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to get terminal server [{Id}]", terminalServerId);
                return ErrorResult(ex.Message);
            }
        }

        [HttpGet("{terminalServerId}/device")]
        public IActionResult GetDeviceList(int terminalServerId)
        {
            try
            {
                // Only the two device collections are loaded here, without the servers at the
                // other end of each migration.
                var terminalServer = entityContext.TerminalServers
                    .Include(ss => ss.OriginalDevices)
                    .Include(ss => ss.MigratedDevices)
                    .SingleOrDefault(ts => ts.Id.Equals(terminalServerId));

                var deviceList = new List<DeviceMigration>();

                // An unknown id is not treated as an error: it is logged as a warning and an empty
                // device list is returned.
                if (terminalServer != null)
                {
                    deviceList.AddRange(terminalServer.IsMigrationTarget ? terminalServer.MigratedDevices : terminalServer.OriginalDevices);
                    log.Debug("Number of device found for terminal server [{Id}] is [{Count}]", terminalServerId, deviceList.Count);
                }
                else
                {
                    log.Warning("Terminal server [{Id}] not found", terminalServerId);
                }

                return OkResult(new DeviceListViewModel(deviceList));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to get device list for terminal [{Id}]", terminalServerId);
                return ErrorResult(ex.Message);
            }
        }

        [HttpPost]
        public IActionResult Post([FromBody] TerminalServerListViewModel terminalServerListVM)
        {
            // A missing body, a missing list or an empty list is rejected before any database
            // access.
            if (terminalServerListVM?.TerminalServers == null || terminalServerListVM.TerminalServers.Count == 0)
            {
                log.Error("Terminal server VM is null or empty");
                return BadRequestResult("Incorrect input data");
            }

            foreach (var ts in terminalServerListVM.TerminalServers)
            {
                try
                {
                    // Single throws when the group id is unknown, and the catch below reports that
                    // as an error for this group.
                    var spocGroup = entityContext.SpocGroups
                                .Include(s => s.TerminalServers)
                                .Single(s => s.Id == ts.SpocGroupId);

                    // A host may already appear in the group as a source server; only an existing
                    // target server with the same host counts as a duplicate.
                    if (spocGroup.TerminalServers.Any(sgts => sgts.Host == ts.Host && sgts.IsMigrationTarget))
                    {
                        log.Error("Terminal server [{Hostname}] already exists", ts.Host);
                        // Returning here skips SaveChanges, so no server from this request is
                        // stored, including those added for earlier items.
                        return ErrorResult("Server '" + ts.Host + "' already exists.");
                    }

                    // New servers are always targets, use the default port and take the session of
                    // their group.
                    entityContext.Add(new TerminalServer()
                    {
                        Host = ts.Host,
                        Port = Globals.DefaultTerminalServerPort,
                        SpocGroupId = ts.SpocGroupId,
                        SessionId = spocGroup.SessionId,
                        IsMigrationTarget = true
                    });
                }
                catch (Exception exception)
                {
                    log.Error(exception, "Error on getting SPOC group with Id [{SpocGroupId}]", ts.SpocGroupId);
                    return ErrorResult($"Error on getting Spoc Group with id {ts.SpocGroupId}");
                }
            }
            try
            {
                // SaveChanges runs once, after every item has passed, and its result (the number
                // of entries written) is returned.
                return OkResult(entityContext.SaveChanges());
            }
            catch (Exception exception)
            {
                log.Error(exception, "An error occured during saving of new terminal servers.");
                return ErrorResult("An error occured during saving terminal servers.");
            }
        }

        [HttpDelete("{id}")]
        public IActionResult Delete(int id)
        {
            try
            {
                var terminalServer = entityContext.TerminalServers.SingleOrDefault(s => s.Id == id);
                if (terminalServer == null)
                {
                    log.Error("Terminal server [{Id}] not found", id);
                    return ErrorResult($"Target terminal server with id {id} not found.");
                }
                // The removal is written at once by SaveChanges, and the deleted id is echoed back
                // in the result.
                entityContext.TerminalServers.Remove(terminalServer);
                entityContext.SaveChanges();
                return OkResult(id);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while deleting terminal server [{Id}]", id);
                return ErrorResult(ex.Message);
            }
        }
    }
}
