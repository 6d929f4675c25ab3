using Server.BusinessLogic.Models;
using Server.Entities;
using System.Collections.Generic;

namespace Server.BusinessLogic.Interfaces
{
    /// <summary>
    /// CsvFactory throws FormatException from TopologyFromCsv on empty input or a wrong header. The
    /// "," defaults must match CsvFactory's own default.
    /// </summary>
    public interface ICsvFactory
    {
        /// <summary>
        /// Serializes topology into CSV.
        /// </summary>
        /// <param name="topology">Topology</param>
        /// <param name="delimiter">Delimiter</param>
        string TopologyToCsv(IEnumerable<TopologyItemDto> topology, string delimiter = ",");

        /// <summary>
        /// Deserializes topology fills from CSV
        /// </summary>
        IEnumerable<TopologyItemDto> TopologyFromCsv(string csvData, string delimiter = ",");

        /// <summary>
        /// Serializes information about device migrations into CSV.
        /// </summary>
        /// <param name="migrations">Enumeration of device migrations</param>
        /// <param name="delimiter">Delimiter</param>
        string MigrationReportToCsv(IEnumerable<DeviceMigration> migrations, string delimiter = ",");
    }
}
