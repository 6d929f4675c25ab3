/*
 * Turns device migrations into a CSV report made of one fixed header row, then one row for each
 * migration that has a target terminal server. Format builds every row through FormatLine, which
 * places the seven values between copies of the delimiter. GetMigrationResultDescription turns the
 * result enum into the text of its Description attribute for the Status column. Values are written
 * as they are, without quoting or escaping.
 */
using System;
using System.Linq;
using System.Text;
using Server.Entities;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;

namespace Server.BusinessLogic.Csv
{
    public class CsvMigrationReportFormatter
    {
        /// <summary>
        /// Placeholder 0 is the delimiter and placeholders 1 to 7 are the columns, so with ";" the
        /// header reads "Terminal name;IP address;...;Status".
        /// </summary>
        const string csvRowFormat = "{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}";

        const string terminalNameHeader = "Terminal name";
        const string ipAddressHeader = "IP address";
        const string migrateFromHeader = "Migrate from";
        const string migrateToHeader = "Migrate to";
        const string scheduledHeader = "Scheduled";
        const string spocGroupHeader = "SpoC group";
        const string statusHeader = "Status";

        public string Format(IEnumerable<DeviceMigration> items, string delimiter)
        {
            if (items == null)
                throw new ArgumentNullException();

            var builder = new StringBuilder();

            builder.AppendLine(FormatLine(
                delimiter,
                terminalNameHeader,
                ipAddressHeader,
                migrateFromHeader,
                migrateToHeader,
                scheduledHeader,
                spocGroupHeader,
                statusHeader));

            // Migrations without a target are left out of the report; for every row that is kept,
            // the source server and its SpoC group are read.
            foreach (var m in items.Where(dm => dm.TargetTerminalServer != null))
            {
                var migrationResultDescription = GetMigrationResultDescription(m.MigrationResult);
                // A null ScheduledAt gives an empty Scheduled field, because string.Format writes
                // null arguments as empty text.
                builder.AppendLine(FormatLine(
                    delimiter,
                    m.DeviceName,
                    m.DeviceNetworkAddress,
                    m.SourceTerminalServer.Host,
                    m.TargetTerminalServer.Host,
                    m.ScheduledAt?.ToString(),
                    m.SourceTerminalServer.SpocGroup.Name,
                    migrationResultDescription));
            }           

            return builder.ToString();
        }

        private string FormatLine(
            string delimiter,
            string terminalName,
            string ipAddress,
            string migrateFrom,
            string migrateTo,
            string scheduled,
            string spocGroup,
            string status)
        {
            return string.Format(csvRowFormat, delimiter, terminalName, ipAddress, migrateFrom, migrateTo, scheduled, spocGroup, status);
        }

        /// <summary>
        /// Looks up the enum member by name through reflection and returns its Description; for
        /// example, InProgress gives "In progress". A member without the attribute falls back to
        /// its own name.
        /// </summary>
        private string GetMigrationResultDescription(MigrationResult migrationResult)
        {
            var migrationResultType = typeof(MigrationResult);
            var memInfo = migrationResultType.GetMember(migrationResult.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes == null || !attributes.Any())
            {
                return migrationResult.ToString();
            }
           
            return ((DescriptionAttribute)attributes[0]).Description;
        }
    }
}
