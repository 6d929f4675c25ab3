/*
 * Serves three CSV downloads for a session: a migration report for one spoc group, a migration
 * report for the whole session, and the stored source topology. Each action checks that the
 * session, or the group within it, exists and gets row data from the data exporter. The CSV
 * factory renders that data with a comma separator, and the action returns the text as UTF-8 bytes
 * with a text/csv content type and a file name.
 */
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Server.BusinessLogic.Interfaces;
using Server.Entities;
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class DownloadController : BaseController
    {
        private readonly EntityContext entityContext;
        private readonly ICsvFactory csvFactory;
        private readonly IDataExporter dataExporter;
        private readonly ILogger log;
        /// <summary>
        /// hh is the 12-hour clock and tt the AM/PM marker, so 3:05:09 PM renders as 03-05-09-PM in
        /// the name; the time comes from DateTime.Now, the server's local clock.
        /// </summary>
        private const string overallMigrationReportFilenameFormat = "Cumulative_Migration_Report_{0:yyyy-MM-dd_hh-mm-ss-tt}.csv";
        private const string spocGroupMigrationReportFilenameFormat = "SpocGroup_{0}_Migration_Report_{1:yyyy-MM-dd_hh-mm-ss-tt}.csv";
        private const string exportFilename = "export.csv";
        private const string sessionDoesNotExistLogTemplate = "Session [{SessionId}] does not exist.";
        private const string csvContentType = "text/csv";

        public DownloadController(EntityContext entityContext, ICsvFactory csvFactory, IDataExporter dataExporter, ILogger logger)
        {
            this.entityContext = entityContext;
            this.csvFactory = csvFactory;
            this.dataExporter = dataExporter;
            this.log = logger.ForContext<DownloadController>();
        }

        [HttpGet("report/{sessionId}/{spocGroupId}/csv")]
        public IActionResult GetSpocGroupMigrationReport(int sessionId, int spocGroupId)
        {
            // Because both SessionId and Id must match, a group id from another session is treated
            // as missing and answered with a bare 400.
            var spocGroup = entityContext.SpocGroups.FirstOrDefault(sg => sg.SessionId == sessionId && sg.Id == spocGroupId);
            if (spocGroup == null)
            {
                log.Error("Spoc group [{SpocGroupId}] for session [{SessionId}] does not exist.", spocGroupId, sessionId);
                return BadRequest();
            }

            var data = this.dataExporter.GetSpocGroupMigrationReportData(entityContext, spocGroupId);
            var migrationReportText = this.csvFactory.MigrationReportToCsv(data, ",");
            // The group name is URL-encoded before it goes into the file name, so a name such as
            // North Site becomes North+Site.
            var filename = string.Format(spocGroupMigrationReportFilenameFormat, HttpUtility.UrlEncode(spocGroup.Name), DateTime.Now);

            return this.File(this.ToBytes(migrationReportText), csvContentType, filename);
        }

        [HttpGet("report/{sessionId}/csv")]
        public IActionResult GetOverallMigrationReport(int sessionId)
        {
            if (!entityContext.Sessions.Any(s => s.Id == sessionId))
            {
                log.Error(sessionDoesNotExistLogTemplate, sessionId);
                return BadRequest($"Session [{sessionId}] does not exist.");
            }

            var data = this.dataExporter.GetSessionMigrationReportData(entityContext, sessionId);
            var migrationReportText = this.csvFactory.MigrationReportToCsv(data, ",");
            var filename = string.Format(overallMigrationReportFilenameFormat, DateTime.Now);

            return this.File(this.ToBytes(migrationReportText), csvContentType, filename);
        }

        [HttpGet("{sessionId}/topology/csv")]
        public IActionResult GetSourceTopology(int sessionId)
        {
            if (!entityContext.Sessions.Any(s => s.Id == sessionId))
            {
                log.Error(sessionDoesNotExistLogTemplate, sessionId);
                return BadRequest($"Session [{sessionId}] does not exist.");
            }

            var exportData = dataExporter.GetStoredTopology(entityContext, sessionId);
            var exportText = this.csvFactory.TopologyToCsv(exportData, ",");

            // Topology exports always use the fixed name export.csv, with no timestamp.
            return this.File(this.ToBytes(exportText), csvContentType, exportFilename);
        }
        
        /// <summary>
        /// GetBytes writes no byte-order mark, so the CSV starts directly with its first character.
        /// </summary>
        private byte[] ToBytes(string text)
        {
            return new UTF8Encoding().GetBytes(text);
        }
    }
}
