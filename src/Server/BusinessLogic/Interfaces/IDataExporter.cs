/*
 * Read queries that each take an EntityContext from the caller. They return stored topology and an
 * overall report per session, and DeviceMigration rows either for a session or for a single SpoC
 * group id.
 */
using Server.BusinessLogic.Models;
using Server.Entities;
using Server.ViewModels;
using System.Collections.Generic;

namespace Server.BusinessLogic.Interfaces
{
    public interface IDataExporter
    {
        IEnumerable<TopologyItemDto> GetStoredTopology(EntityContext entityContext, int sessionId);
        OverallReportViewModel GetOverallReportModel(EntityContext entityContext, int sessionId);
        IEnumerable<DeviceMigration> GetSessionMigrationReportData(EntityContext entityContext, int sessionId);
        IEnumerable<DeviceMigration> GetSpocGroupMigrationReportData(EntityContext entityContext, int spocGroupId);
    }
}
