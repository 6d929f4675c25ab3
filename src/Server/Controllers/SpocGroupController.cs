/*
 * Serves read-only HTTP GET endpoints for a SPOC group. Each one queries the injected
 * EntityContext with eager loading and returns a view model through OkResult, or ErrorResult when
 * a lookup fails or throws. Device listing goes from the group through its session to that
 * session's device migrations. Terminal server listing queries TerminalServers directly and splits
 * them by the IsMigrationTarget flag into targets and sources. Every action catches all
 * exceptions, logs them with the group id and returns the exception message.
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
    public class SpocGroupController : BaseController
    {
        private readonly EntityContext entityContext;
        private readonly ILogger log;

        public SpocGroupController(EntityContext entityContext, ILogger logger)
        {
            // Tags every log entry from this controller with the controller type as its source
            // context.
            log = logger.ForContext<SpocGroupController>();
            this.entityContext = entityContext;
        }

        [HttpGet("{spocGroupId}/device")]
        public IActionResult GetDeviceList(int spocGroupId)
        {
            try
            {
                // Loads the group with its session, every migration of that session and each
                // migration's source server, so the filter below can read SourceTerminalServer
                // without further queries.
                var spocGroup = entityContext.SpocGroups
                    .Include(sg => sg.Session)
                    .ThenInclude(s => s.DeviceMigrations)
                    .ThenInclude(dm => dm.SourceTerminalServer)
                    .SingleOrDefault(sg => sg.Id == spocGroupId);

                if (spocGroup == null)
                {
                    log.Error("SPOC Group [{Id}] not found", spocGroupId);
                    return ErrorResult($"SPOC Group [{spocGroupId}] not found");
                }

                // A session's migrations can come from servers in several groups, so only
                // migrations whose source server belongs to this group are kept. For example, with
                // migrations from servers in groups 1 and 2, a request for group 1 returns only
                // those from group 1.
                var deviceList = spocGroup.Session.DeviceMigrations.Where(dm => dm.SourceTerminalServer.SpocGroupId == spocGroupId).ToList();
                log.Debug("Device count for SPOC group [{Id}]: [{Count}]", spocGroupId, deviceList.Count);

                return OkResult(new DeviceListViewModel(deviceList));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while getting device list for SPOC group [{Id}]", spocGroupId);
                return ErrorResult(ex.Message);
            }
        }

        [HttpGet("{spocGroupId}")]
        public IActionResult GetById(int spocGroupId)
        {
            try
            {
                // Single throws when no group has this id, and the catch below turns that into an
                // error result carrying the exception message.
                var spocGroup = entityContext.SpocGroups.Single(sg => sg.Id == spocGroupId);
                return OkResult(new SpocGroupViewModel(spocGroup));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while getting SPOC group [{Id}]", spocGroupId);
                return ErrorResult(ex.Message);
            }
        }

        [HttpGet("{spocGroupId}/targetTerminalServer")]
        public IActionResult GetTargetTerminalServerList(int spocGroupId)
        {
            try
            {
                // Targets are the servers flagged IsMigrationTarget, and each device they migrated
                // comes with its source server loaded.
                var terminalServerList = entityContext.TerminalServers
                    .Include(ts => ts.MigratedDevices)
                    .ThenInclude(md => md.SourceTerminalServer)
                    .Where(ts => ts.SpocGroupId.Equals(spocGroupId) && ts.IsMigrationTarget)
                    .ToList();

                log.Debug("Target terminal server count for SPOC group [{Id}]: [{Count}]", spocGroupId, terminalServerList.Count);
                return OkResult(new TerminalServerListViewModel(terminalServerList));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while getting target terminal servers for SPOC group [{Id}]", spocGroupId);
                return ErrorResult(ex.Message);
            }
        }

        [HttpGet("{spocGroupId}/sourceTerminalServer")]
        public IActionResult GetSourceTerminalServerList(int spocGroupId)
        {
            try
            {
                // Sources are the servers without the target flag, loaded with their original
                // devices only.
                var terminalServerList = entityContext.TerminalServers
                    .Include(ts => ts.OriginalDevices) 
                    .Where(ts => ts.SpocGroupId.Equals(spocGroupId) && !ts.IsMigrationTarget)
                    .ToList();

                log.Debug("Source terminal server count for SPOC group [{Id}]: [{Count}]", spocGroupId, terminalServerList.Count);
                return OkResult(new TerminalServerListViewModel(terminalServerList));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while getting source terminal servers for SPOC group [{Id}]", spocGroupId);
                return ErrorResult(ex.Message);
            }
        }
    }
}
