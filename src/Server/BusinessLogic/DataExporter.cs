/*
 * Builds read-only report and topology data for migration sessions from a caller-supplied
 * EntityContext; the caller owns the context and must keep it alive while results are enumerated.
 * Topology is materialized into DTOs, the overall report is assembled from count queries, and the
 * two migration-report methods return unexecuted queries that run when enumerated.
 */
using Server.ViewModels;
using Server.BusinessLogic.Models;
using Server.BusinessLogic.Interfaces;

using System;
using System.Linq;
using System.Collections.Generic;
using Server.Entities;
using Microsoft.EntityFrameworkCore;

namespace Server.BusinessLogic
{
    public class DataExporter : IDataExporter
    {
        public IEnumerable<TopologyItemDto> GetStoredTopology(EntityContext entityContext, int sessionId)
        {
            // ToList executes the query here, so the returned DTOs stay usable after the context
            // is disposed.
            return entityContext.DeviceMigrations
                .Include(dm => dm.SourceTerminalServer)
                .ThenInclude(dm => dm.SpocGroup)
                .Where(dm => dm.SessionId == sessionId)
                .Select(dm => new TopologyItemDto(dm))
                .ToList();
        }

        public OverallReportViewModel GetOverallReportModel(EntityContext entityContext, int sessionId)
        {
            // Base query reused by every count below; each Count call sends its own query to the
            // database.
            var query = entityContext.DeviceMigrations
                .Include(dm => dm.SourceTerminalServer)
                .Where(dm => dm.SessionId == sessionId);

            var successQueryable = query.Where(dm => dm.MigrationResult == MigrationResult.Success);
            var failedQueryable = query.Where(dm => dm.MigrationResult == MigrationResult.Failed);

            #region Overall report
            var overallReport = new OverallReportViewModel
            {
                Succeed = successQueryable.Count(),
                Failed = failedQueryable.Count(),
                Total = query.Count(),
                SpocGroupReportList = new List<SpocGroupReportViewModel>()
            };
            // Migrated covers only Success and Failed results, so migrations with any other result
            // count only toward Total; e.g. 10 total, 6 succeeded and 2 failed give Migrated 8.
            overallReport.Migrated = overallReport.Failed + overallReport.Succeed;
            #endregion

            var spocGroups = entityContext.SpocGroups.Where(sg => sg.SessionId == sessionId).ToList();
            foreach (var spocGroup in spocGroups)
            {
                var model = new SpocGroupReportViewModel(spocGroup)
                {
                    Succeed = successQueryable.Count(dm => dm.SourceTerminalServer.SpocGroupId == spocGroup.Id),
                    Failed = failedQueryable.Count(dm => dm.SourceTerminalServer.SpocGroupId == spocGroup.Id),
                    Total = query.Count(dm => dm.SourceTerminalServer.SpocGroupId == spocGroup.Id)
                };
                model.Migrated = model.Failed + model.Succeed;
                // Groups with no migrations in this session are left out of the report list.
                if (model.Total != 0)
                    overallReport.SpocGroupReportList.Add(model);
            }

            return overallReport;
        }

        public IEnumerable<DeviceMigration> GetSessionMigrationReportData(EntityContext entityContext, int sessionId)
        {
            // Returned without materializing, so it runs against the caller's context on
            // enumeration; migrations without a target terminal server are excluded and results
            // are grouped by source SPOC group order.
            return entityContext.DeviceMigrations
                .Include(dm => dm.SourceTerminalServer)
                .ThenInclude(dm => dm.SpocGroup)
                .Include(dm => dm.TargetTerminalServer)
                .Where(dm => dm.SessionId == sessionId && dm.TargetTerminalServer != null)
                .OrderBy(dm => dm.SourceTerminalServer.SpocGroupId);
        }

        public IEnumerable<DeviceMigration> GetSpocGroupMigrationReportData(EntityContext entityContext, int spocGroupId)
        {
            // No session filter or ordering: it selects by the source server's SPOC group alone
            // and also returns an unexecuted query.
            return entityContext.DeviceMigrations
                .Include(dm => dm.SourceTerminalServer)
                .ThenInclude(dm => dm.SpocGroup)
                .Include(dm => dm.TargetTerminalServer)
                .Where(dm => dm.SourceTerminalServer.SpocGroupId == spocGroupId && dm.TargetTerminalServer != null);
        }
    }
}
