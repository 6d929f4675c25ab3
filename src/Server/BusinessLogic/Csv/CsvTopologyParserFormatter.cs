/*
 * Reads and writes a six-column topology CSV whose columns are SpoC group name, source host,
 * device GUID, device IP, device name and target host, in that order. Format writes a header and
 * one row per item, wraps the two name columns in quotes and always puts the "<host>" placeholder
 * in the target column. Parse checks the header with CheckHeader, then splits each non-blank row
 * on delimiters outside quotes and maps the fields back. A file written by Format therefore parses
 * back with empty target hosts.
 */
using System.Text;
using Server.BusinessLogic.Models;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;

namespace Server.BusinessLogic.Csv
{
    public class CsvTopologyParserFormatter
    {
        const string topologyRowFormat = "{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}";

        const string spocGroupHeader = "Spoc Group Name";
        const string sourceTerminalServerIpHeader = "Source Terminal Server Host";
        const string deviceGuidHeader = "Device GUID";
        const string deviceIpHeader = "Device IP";
        const string deviceNameHeader = "Device Name";
        const string targetTerminalServerIpHeader = "Target Terminal Server Host";

        /// <summary>
        /// Parse reads this value as an empty target and reads any other text as the host itself.
        /// </summary>
        const string targetTerminalServerHostPlaceholder = "<host>";

        #region Public methods        

        public IEnumerable<TopologyItemDto> Parse(string csvData, string delimiter)
        {
            if (string.IsNullOrWhiteSpace(csvData))
                throw new FormatException("Empty data");

            // Accepting both "\r\n" and "\n" stops Windows line endings from leaving a carriage
            // return on the last field, which would break the exact header match.
            var csvLines = csvData.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var headerError = CheckHeader(csvLines[0], delimiter);

            if (headerError != null)
                throw new FormatException(headerError);

            var fills = new List<TopologyItemDto>();

            // Index 0 is the header, and blank lines after it are skipped.
            for (var i = 1; i < csvLines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(csvLines[i]))
                    continue;

                // The formatter quotes the names, which may hold the delimiter
                var row = Regex.Split(csvLines[i], Regex.Escape(delimiter) + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                // Fields 0 to 5 are read directly, so a row needs at least six fields, and any
                // extra fields are ignored; Trim('"') removes the quotes that Format added. For
                // example, "\"A,B\",h1,g1,d1,\"Dev\",<host>" gives group A,B, device Dev and an
                // empty target.
                var fill = new TopologyItemDto
                {
                    SpocGroupName = row[0].Trim('"'),
                    SourceTerminalServerHost = row[1],
                    DeviceGuid = row[2],
                    DeviceHost = row[3],
                    DeviceName = row[4].Trim('"'),
                    TargetTerminalServerHost = targetTerminalServerHostPlaceholder.Equals(row[5]) ? string.Empty : row[5]
                };

                fills.Add(fill);
            }

            return fills;
        }

        /// <summary>
        /// Returns null when the header is valid; otherwise it returns the first problem as text.
        /// The split here does not respect quotes, so header names must not contain the delimiter.
        /// Names are compared exactly, including case.
        /// </summary>
        private string CheckHeader(string headerLine, string delimiter)
        {            
            var header = headerLine.Split(delimiter);

            if (header.Length != 6)
            {
                return $"Found only {header.Length} instead of 6 columns [Delimiter \"{delimiter}\"]";
            }

            if (!spocGroupHeader.Equals(header[0]))
            {
                return formatHeaderError(0, spocGroupHeader);
            }

            if (!sourceTerminalServerIpHeader.Equals(header[1]))
            {
                return formatHeaderError(1, sourceTerminalServerIpHeader);
            }

            if (!deviceGuidHeader.Equals(header[2]))
            {
                return formatHeaderError(2, deviceGuidHeader);
            }

            if (!deviceIpHeader.Equals(header[3]))
            {
                return formatHeaderError(3, deviceIpHeader);
            }

            if (!deviceNameHeader.Equals(header[4]))
            {
                return formatHeaderError(4, deviceNameHeader);
            }

            if (!targetTerminalServerIpHeader.Equals(header[5]))
            {
                return formatHeaderError(5, targetTerminalServerIpHeader);
            }

            return null;           
        }

        /// <summary>
        /// Positions are zero-based in the code and shown one-based in the message, so index 0
        /// appears as position [1].
        /// </summary>
        string formatHeaderError(int position, string headerName)
        {
            return $"Incorrect header - column \"{headerName}\" expected on position [{position +1}] in CSV file";
        }

        public string Format(IEnumerable<TopologyItemDto> items, string delimiter)
        {
            if (items == null)
                throw new ArgumentNullException();

            var builder = new StringBuilder();

            // These arguments follow FormatLine's parameter order, not the column order;
            // FormatLine moves the target host to the last column.
            builder.AppendLine(FormatLine(
                delimiter,
                spocGroupHeader,
                sourceTerminalServerIpHeader,
                targetTerminalServerIpHeader,
                deviceGuidHeader,
                deviceIpHeader,
                deviceNameHeader));

            foreach (var m in items)
            {
                builder.AppendLine(FormatLine(
                    delimiter,
                    $"\"{m.SpocGroupName}\"",
                    m.SourceTerminalServerHost,
                    targetTerminalServerHostPlaceholder,
                    m.DeviceGuid,
                    m.DeviceHost,
                    $"\"{m.DeviceName}\""));
            }

            return builder.ToString();
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Here targetServerHost becomes placeholder 6, so it lands after the device name, which
        /// matches the column order CheckHeader expects.
        /// </summary>
        static string FormatLine(
            string delimiter,
            string spocGroupName,
            string sourceServerHost,
            string targetServerHost,
            string deviceGuid,
            string deviceHost,
            string deviceName)
        {
            return string.Format(topologyRowFormat,
                delimiter,
                spocGroupName,
                sourceServerHost,
                deviceGuid,
                deviceHost,
                deviceName,
                targetServerHost);
        }

        #endregion Private methods
    }
}
