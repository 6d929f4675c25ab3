/*
 * Imports CSV files that assign migration target terminal servers and stages the results on the
 * shared entity context. The topology endpoint parses rows through the CSV factory and groups them
 * by spoc group name and target host. For each group it creates or reuses a target terminal server
 * and points each listed device migration at it. The target endpoint reads a header-driven host
 * list, either for one spoc group or with a group per row, and creates any missing target servers.
 * Both endpoints call SaveChanges once at the end, so a thrown error skips it and no staged change
 * is persisted.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Configuration;
using Server.Controllers.Exceptions;
using Server.Entities;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class ImportController : BaseController
    {
        /// <summary>
        /// Header text that marks a target-server CSV as bulk: when it is present, each row carries
        /// its own spoc group name in the first column.
        /// </summary>
        private const string spocGroupHeaderName = "Spoc Group Name";

        /// <summary>
        /// Header text every target-server CSV must contain; ParseHeader rejects a file whose first
        /// line lacks it.
        /// </summary>
        private const string terminalServerIpHeaderName = "Terminal Server IP";

        private readonly EntityContext entityContext;

        private readonly ICsvFactory csvFactory;

        private readonly ILogger log;

        public ImportController(EntityContext entityContext, ICsvFactory csvFactory, ILogger logger)
        {
            log = logger.ForContext<ImportController>();
            this.entityContext = entityContext;
            this.csvFactory = csvFactory;
        }

        [HttpPost("{sessionId}/topology/csv")]
        public IActionResult ImportTopology(int sessionId)
        {
            try
            {
                log.Debug("CSV import started.");
                // Only the first uploaded file is read; any further files in the form are ignored.
                var file = Request.Form.Files?.FirstOrDefault();
                if (file == null)
                {
                    log.Error("No file was selected to import.");
                    return BadRequestResult("No file was selected to import.");
                }

                var csvText = LoadCsv(file);
                var topologyItems = csvFactory.TopologyFromCsv(csvText, ",").ToList();
                // Rows without a target host are skipped. The rest are grouped by the pair of spoc
                // group name and target host, so three rows naming GroupA with host1 form one
                // group and lead to one terminal server lookup or insert.
                var terminalsToDevice = topologyItems
                    .Where(td => !string.IsNullOrEmpty(td.TargetTerminalServerHost))
                    .GroupBy(
                        td => new { td.SpocGroupName, td.TargetTerminalServerHost },
                        td => td);
                foreach (var terminalsToImport in terminalsToDevice)
                {
                    // The spoc group is resolved from the first device in the group, not from the
                    // name column. Single throws when that GUID has no device migration in the
                    // session, or more than one.
                    var spocGroup = GetSpocGroupByDeviceGuid(sessionId, terminalsToImport.First().DeviceGuid);
                    // The name in the rows must exactly match, case-sensitively, the group the
                    // device really belongs to; otherwise the whole import fails.
                    if (!spocGroup.Name.Equals(terminalsToImport.Key.SpocGroupName))
                    {
                        throw new ImportException($"SpocGroup {terminalsToImport.Key.SpocGroupName} not found.");
                    }

                    var targetTerminalServerEntity =
                        GetOrAddTerminalServerForSpocGroup(spocGroup, terminalsToImport.Key.TargetTerminalServerHost);
                    foreach (var item in terminalsToImport)
                    {
                        // Each device is matched by GUID among the resolved spoc group's source
                        // servers, so a device under another group's source server is not found
                        // and aborts the import.
                        var sourceDeviceMigration =
                            entityContext
                                .DeviceMigrations
                                .Include(dm => dm.SourceTerminalServer)
                                .SingleOrDefault(
                                    dm => dm.DeviceGuid.Equals(item.DeviceGuid) && dm.SourceTerminalServer.SpocGroupId == spocGroup.Id);
                        if (sourceDeviceMigration == null)
                        {
                            throw new ImportException($"Device with GUID [{item.DeviceGuid}] not found.");
                        }

                        // The assignment is only tracked here; the single SaveChanges below writes
                        // all assignments together.
                        sourceDeviceMigration.TargetTerminalServer = targetTerminalServerEntity;
                    }
                }

                entityContext.SaveChanges();
                log.Information("CSV import finished successfully.");
                return Ok();
            }
            catch (Exception e)
            {
                // ImportException also lands here, so topology errors of any kind return
                // ErrorResult rather than a bad-request result.
                log.Error(e, "Error while importing topology.");
                return ErrorResult(e.Message);
            }
        }

        /// <summary>
        /// Returns the spoc group's migration-target server whose host matches case-insensitively,
        /// or stages a new one through AddTerminalServer. AsEnumerable loads every terminal server
        /// and filters in memory, where the StringComparison overload runs as LINQ to Objects.
        /// SingleOrDefault throws if two targets of the group share a host.
        /// </summary>
        private TerminalServer GetOrAddTerminalServerForSpocGroup(SpocGroup spocGroup, string terminalServerName)
        {
            var targetServerEntity = entityContext
                .TerminalServers
                .AsEnumerable()
                .SingleOrDefault(ts => ts.SpocGroupId == spocGroup.Id && ts.IsMigrationTarget && ts.Host.Equals(terminalServerName,
                                           StringComparison.InvariantCultureIgnoreCase));
            if (targetServerEntity != null)
            {
                return targetServerEntity;
            }

            return AddTerminalServer(spocGroup.SessionId, spocGroup.Id, terminalServerName);
        }

        /// <summary>
        /// Finds a device's spoc group through the source terminal server of its device migration;
        /// the Include chain loads both levels, so the navigation properties are populated on
        /// return.
        /// </summary>
        private SpocGroup GetSpocGroupByDeviceGuid(int sessionId, string deviceGuid)
        {
            var deviceMigration =
                entityContext
                    .DeviceMigrations
                    .Include(dm => dm.SourceTerminalServer)
                    .ThenInclude(sts => sts.SpocGroup)
                    .Single(
                        dm => dm.SessionId == sessionId && dm.DeviceGuid.Equals(deviceGuid));
            return deviceMigration.SourceTerminalServer.SpocGroup;
        }

        /// <summary>
        /// Creates target terminal servers from an uploaded host list. Unlike the topology import,
        /// an ImportException here returns a bad-request result carrying its message.
        /// </summary>
        [HttpPost("{sessionId}/{spocGroupId}/target")]
        public IActionResult ImportTargetTerminalServers(int sessionId, int spocGroupId)
        {
            try
            {
                log.Debug("CSV import started.");
                var file = Request.Form.Files?.FirstOrDefault();
                if (file == null)
                {
                    log.Error("No file was selected to import.");
                    return BadRequestResult("No file was selected to import.");
                }

                ImportCsv(file, sessionId, spocGroupId);
                entityContext.SaveChanges();
                log.Information("CSV import finished successfully.");
                return Ok();
            }
            catch (ImportException exc)
            {
                log.Error(exc, "Error during import CSV file.");
                return BadRequestResult(exc.Message);
            }
            catch (Exception e)
            {
                log.Error(e, "Error while import target terminal servers.");
                return ErrorResult(e.Message);
            }
        }

        /// <summary>
        /// Reads the whole upload into one string for the CSV factory, disposing the reader and the
        /// stream afterwards.
        /// </summary>
        private string LoadCsv(IFormFile file)
        {
            using (var csvStream = file.OpenReadStream())
            {
                using (var sr = new StreamReader(csvStream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private void ImportCsv(IFormFile file, int sessionId, int spocGroupId)
        {
            using (var csvStream = file.OpenReadStream())
            {
                using (var sr = new StreamReader(csvStream))
                {
                    // The first line is always treated as the header and is never imported as a
                    // host.
                    var header = sr.ReadLine();
                    var bulkImport = ParseHeader(header);
                    SpocGroup spocGroup = null;
                    // In single-group mode the route's spoc group id must exist in the session
                    // before any row is read; in bulk mode the group is looked up for each row
                    // instead.
                    if (!bulkImport)
                    {
                        spocGroup = entityContext.SpocGroups.FirstOrDefault(sg =>
                            sg.SessionId == sessionId && sg.Id.Equals(spocGroupId));
                        if (spocGroup == null)
                        {
                            log.Error($"Spoc group [{spocGroupId}] does not exist.", spocGroupId);
                            throw new ImportException($"Spoc group [{spocGroupId}] does not exist.");
                        }
                    }

                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        ParseLine(line, bulkImport, sessionId, spocGroup);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for bulk mode. A null header, as from an empty file, or a header without
        /// the terminal server column aborts the import.
        /// </summary>
        private bool ParseHeader(string header)
        {
            if (header == null || !header.Contains(terminalServerIpHeaderName))
            {
                throw new ImportException("CSV file is in wrong format. See the documentation.");
            }

            return header.Contains(spocGroupHeaderName);
        }

        /// <summary>
        /// Handles one data row. In bulk mode a row such as "GroupA, host1" splits into spoc group
        /// GroupA and host host1 after trimming, and a row with a single column gets an empty host.
        /// Otherwise the whole trimmed line is the host.
        /// </summary>
        private void ParseLine(string line, bool bulkImport, int sessionId, SpocGroup spocGroup)
        {
            string terminalServerIp;
            if (bulkImport)
            {
                var columns = line.Split(',');
                var spocGroupName = columns[0].Trim();
                terminalServerIp = columns.Length > 1 ? columns[1].Trim() : string.Empty;
                spocGroup = entityContext.SpocGroups.FirstOrDefault(sg => sg.SessionId == sessionId && sg.Name.Equals(spocGroupName));
                // An unknown spoc group skips only this row; the import continues, and the other
                // rows are still saved.
                if (spocGroup == null)
                {
                    log.Error("Spoc group [" + spocGroupName + "] does not exist for terminal server [" +
                              terminalServerIp + "].", spocGroupName, terminalServerIp);
                    return;
                }
            }
            else
            {
                terminalServerIp = line.Trim();
            }

            // A row with no host is logged and skipped rather than failing the import.
            if (string.IsNullOrWhiteSpace(terminalServerIp))
            {
                log.Error("Undefined terminal server ip.");
            }
            else
            {
                GetOrAddTerminalServerForSpocGroup(spocGroup, terminalServerIp);
            }
        }

        /// <summary>
        /// Builds a migration-target server on the default port and stages it on the context; it is
        /// written only when the caller saves.
        /// </summary>
        private TerminalServer AddTerminalServer(int sessionId, int spocGroupId, string terminalServerIp)
        {
            var terminalServer = new TerminalServer
            {
                SessionId = sessionId,
                SpocGroupId = spocGroupId,
                Host = terminalServerIp,
                Port = Globals.DefaultTerminalServerPort,
                IsMigrationTarget = true,
            };
            entityContext.TerminalServers.Add(terminalServer);
            return terminalServer;
        }
    }
}
