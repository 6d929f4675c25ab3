using System.Collections.Generic;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Models;
using Server.Entities;

namespace Server.BusinessLogic.Csv
{
    public class CsvFactory : ICsvFactory
    {
        const string defaultDelimiter = ",";

        #region Public methods

        public string TopologyToCsv(IEnumerable<TopologyItemDto> topology, string delimiter = defaultDelimiter)
        {
            var topologyParserFormatter = new CsvTopologyParserFormatter();
            string csvOutput = topologyParserFormatter.Format(topology, delimiter);

            return csvOutput;
        }

        public IEnumerable<TopologyItemDto> TopologyFromCsv(string csvData, string delimiter = defaultDelimiter)
        {
            var topologyParserFormatter = new CsvTopologyParserFormatter();            
            var topologyItemDtos = topologyParserFormatter.Parse(csvData, delimiter);
            
            return topologyItemDtos;
        }

        public string MigrationReportToCsv(IEnumerable<DeviceMigration> migrations, string delimiter = defaultDelimiter)
        {
            var csvMigrationReportFormatter = new CsvMigrationReportFormatter();
            string csvOutput = csvMigrationReportFormatter.Format(migrations, delimiter);

            return csvOutput;
        }

        #endregion Public methods
    }
}
