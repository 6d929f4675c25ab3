/*
 * Builds and reads the topology CSV and the migration-report CSV. Each call is handed to a newly
 * created CsvTopologyParserFormatter or CsvMigrationReportFormatter, and no state is kept between
 * calls.
 */
using System.Collections.Generic;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;

namespace Server.BusinessLogic.Csv
{
    public class CsvFactory : ICsvFactory
    {
        /// <summary>
        /// This default applies only when callers use this class directly and omit the delimiter;
        /// calls made through ICsvFactory take that interface's own "," default instead.
        /// </summary>
        const string defaultDelimiter = ",";

        #region Public methods

        public string TopologyToCsv(IEnumerable<TopologyItemDto> topology, string delimiter = defaultDelimiter)
        {
            var topologyParserFormatter = new CsvTopologyParserFormatter();
            return topologyParserFormatter.Format(topology, delimiter);
        }

        public IEnumerable<TopologyItemDto> TopologyFromCsv(string csvData, string delimiter = defaultDelimiter)
        {
            var topologyParserFormatter = new CsvTopologyParserFormatter();            
            return topologyParserFormatter.Parse(csvData, delimiter);
        }

        public string MigrationReportToCsv(IEnumerable<DeviceMigration> migrations, string delimiter = defaultDelimiter)
        {
            var csvMigrationReportFormatter = new CsvMigrationReportFormatter();
            return csvMigrationReportFormatter.Format(migrations, delimiter);
        }

        #endregion Public methods
    }
}
