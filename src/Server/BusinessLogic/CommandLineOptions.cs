/*
 * Reads known "--name value" pairs from a command-line argument array into a map that has one key
 * for every expected option. An option that is absent, or is the final argument, maps to null, and
 * GetOptionValue replaces that null with the caller's default.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Server.BusinessLogic
{
    public class CommandLineOptions
    {
        public const string ContentRootOption = "--contentRoot";
        public const string UserAgentOption = "--userAgent";
        public const string PortOption = "--port";
        public const string DeviceApiDomainOption = "--deviceApiDomain";
        public const string DeviceApiPortOption = "--deviceApiPort";
        public const string RequestTimeoutOption = "--requestTimeout";
        public const string DeviceListPageSizeOption = "--deviceListPageSize";

        /// <summary>
        /// Default set of options parsed when the constructor gets no expectedOptions.
        /// </summary>
        public static readonly string[] Options = new []
        {
            ContentRootOption,
            UserAgentOption,
            PortOption,
            DeviceApiDomainOption,
            DeviceApiPortOption,
            RequestTimeoutOption,
            DeviceListPageSizeOption
        };

        private readonly string[] args;
        private readonly string[] expectedOptions;
        private readonly Dictionary<string, string> optionMap = new Dictionary<string, string>();

        public CommandLineOptions(string[] args, IEnumerable<string> expectedOptions = null)
        {
            this.args = args ?? new string[] { };
            // Passing an empty sequence yields an empty map, because only null falls back to
            // Options.
            this.expectedOptions = expectedOptions?.ToArray() ?? Options;
            Parse();
        }

        public IReadOnlyDictionary<string, string> OptionsMap => this.optionMap;

        public string GetOptionValue(string optionName, string defaultValue = null)
        {
            // Returns the default both for names that were never expected and for expected options
            // with no value.
            return this.optionMap.ContainsKey(optionName) ? this.optionMap[optionName] ?? defaultValue : defaultValue;
        }

        private void Parse()
        {
            var argCount = this.args.Length;
            foreach (var option in this.expectedOptions)
            {
                // Only the first occurrence counts, and the next argument is taken as is:
                // ["--port", "8080"] maps --port to "8080", ["--port"] maps it to null, and
                // ["--port", "--userAgent"] maps it to "--userAgent".
                var index = Array.IndexOf(args, option);
                if (index != -1 && argCount > index + 1)
                {
                    var value = this.args[index + 1];
                    // Dictionary.Add throws ArgumentException if expectedOptions lists the same
                    // name twice.
                    this.optionMap.Add(option, value);
                }
                else
                {
                    this.optionMap.Add(option, null);
                }
            }
        }
    }
}
