using System;
using System.Collections.Generic;
using System.Linq;
using Server.Entities;
using System.Threading.Tasks;
using Serilog;
using Server.BusinessLogic.Models;
using Server.Configuration;

namespace Server.BusinessLogic
{
    /// <inheritdoc />
    public class SessionBuilder : ISessionBuilder
    {
        private const int defaultConnectionPort = Globals.DefaultTerminalServerPort;
        /// <summary>
        /// Every device API call made by this builder uses HTTPS.
        /// </summary>
        private static readonly string defaultUriScheme = Uri.UriSchemeHttps;

        private readonly IDeviceApiCommunicatorFactory deviceApiCommunicatorFactory;
        private readonly ILogger log;

        /// <inheritdoc />
        public event EventHandler<SessionUpdateProgressEventArgs> SessionUpdateProgress;

        /// <inheritdoc />
        public SessionBuilder(IDeviceApiCommunicatorFactory deviceApiCommunicatorFactory, ILogger logger)
        {
            log = logger.ForContext(typeof(SessionBuilder));
            this.deviceApiCommunicatorFactory = deviceApiCommunicatorFactory;
        }

        /// <inheritdoc />
        public async Task<bool> CanSuccessfullyAuthorizeAsync(Session session, string managementHostname,
            string username, string password)
        {
            log.Debug("Verifying authorization for [{ManagementHostname}]", managementHostname);
            var deviceApiCommunicator = deviceApiCommunicatorFactory.Create(session, managementHostname, username,
                password, defaultUriScheme);
            return await deviceApiCommunicator.CanSuccessfullyAuthorizeAsync().ConfigureAwait(false);
        }

        /// <inheritdoc />
        public Session Build(string managementHostname, string username, string password)
        {
            log.Debug("Creating new session for [{ManagementHostname}]", managementHostname);
            // All collections start empty so callers can add to them without null checks.
            return new Session
            {
                Username = username,
                Password = password,
                Hostname = managementHostname,
                DeviceMigrations = new List<DeviceMigration>(),
                SpocGroups = new List<SpocGroup>(),
                TerminalServers = new List<TerminalServer>()
            };
        }

        /// <inheritdoc />
        public async Task UpdateFromServerAsync(Session session, string managementHostname, string username,
            string password)
        {
            log.Debug("Updating session from [{ManagementHostname}]", managementHostname);
            // Progress runs from 0 to 100. The finally block ensures 100 is sent even if loading
            // throws.
            SessionUpdateProgress?.Invoke(this, new SessionUpdateProgressEventArgs(session.Id, 0));
            try
            {
                // Replaces any earlier lists, so a refresh rebuilds the session instead of merging
                // into it.
                session.DeviceMigrations = new List<DeviceMigration>();
                session.SpocGroups = new List<SpocGroup>();
                session.TerminalServers = new List<TerminalServer>();

                var deviceApiCommunicator = deviceApiCommunicatorFactory.Create(session, managementHostname, username,
                    password, defaultUriScheme);
                
                var (totalDeviceCount, progressPercent) = await LoadSpocGroupsAsync(deviceApiCommunicator, session, managementHostname).ConfigureAwait(false);

                // The count starts at 1 in LoadSpocGroupsAsync, so it is non-zero here and can
                // safely be the divisor in LoadDevicesAsync.
                if (totalDeviceCount >= 0)
                    await LoadDevicesAsync(deviceApiCommunicator, session, progressPercent, totalDeviceCount).ConfigureAwait(false);
                else
                    log.Debug("Zero device count was got from Device API for each spoc group");
            }
            finally
            {
                SessionUpdateProgress?.Invoke(this, new SessionUpdateProgressEventArgs(session.Id, 100));
            }
        }

        /// <summary>
        /// Returns the device total plus one, along with the progress reached while loading groups.
        /// Each SPOC becomes a non-target TerminalServer on the default port.
        /// </summary>
        private async Task<(int totalDeviceCount, int progressPercent)> LoadSpocGroupsAsync(IDeviceApiCommunicator deviceApiCommunicator, Session session, string managementHostname)
        {
            var progressPercent = 1;
            // Start the total device count at 1 so it won't be 0 (empty progress bar).
            var totalDeviceCount = 1;

            log.Debug("Retrieving SPOC groups from [{ManagementHostname}]", managementHostname);
            var spocGroupsDtoList = await deviceApiCommunicator.GetAllSpocGroupsAsync().ConfigureAwait(false);

            // Kept as a double so fractional steps add up; the value is truncated only when
            // reported.
            var currentProgress = (double) progressPercent;
            foreach (var spocGroupDto in spocGroupsDtoList)
            {
                currentProgress = GetSpocGroupLoadingProgress(currentProgress);
                progressPercent = (int) currentProgress;
                SessionUpdateProgress?.Invoke(this, new SessionUpdateProgressEventArgs(session.Id, progressPercent));
                var spocGroup = new SpocGroup
                {
                    Name = spocGroupDto.Name,
                    TerminalServers = new List<TerminalServer>()
                };

                var spocGroupGuid = spocGroupDto.Guid;
                log.Debug(
                    "Retrieving SPOCs from [{ManagementHostname}] for SPOC group [{SpocGroupGuid}]:[{SpocGroupName}]",
                    managementHostname, spocGroupGuid, spocGroup.Name);
                var spocDtoList = await deviceApiCommunicator.GetSpocsBySpocGroupAsync(spocGroupGuid).ConfigureAwait(false);


                foreach (var spocDto in spocDtoList)
                {
                    var spocGuid = spocDto.Guid;
                    var terminalServer = new TerminalServer
                    {
                        SpocGuid = spocGuid,
                        Host = spocDto.NetworkAddress,
                        Port = defaultConnectionPort,
                        SpocGroup = spocGroup,
                        IsMigrationTarget = false
                    };
                    spocGroup.TerminalServers.Add(terminalServer);

                    log.Debug(
                        "Retrieving device count from [{ManagementHostname}] for SPOC [{SpocGuid}]:[{TerminalServerHost}]",
                        managementHostname, spocGuid, terminalServer.Host);

                    var deviceCount = await deviceApiCommunicator.GetDeviceCountForSpocAsync(spocGuid).ConfigureAwait(false);
                    // -1 means the count is unknown, so it is not added to the total.
                    if (deviceCount != -1)
                    {
                        totalDeviceCount += deviceCount;
                    }
                }


                // Terminal servers are linked from both the session and their group.
                session.TerminalServers.AddRange(spocGroup.TerminalServers);
                session.SpocGroups.Add(spocGroup);
            }

            return (totalDeviceCount, progressPercent);
        }

        /// <summary>
        /// Maps the processed share of devices linearly onto the range from currentProgress to 100.
        /// Example: with currentProgress 20, total 201 and 100 processed, 80 × 100/201 + 20 = 59.8,
        /// reported as 59. Because of the extra 1 in the total, this never reaches 100 by itself;
        /// the finally block sends that.
        /// </summary>
        private async Task LoadDevicesAsync(IDeviceApiCommunicator deviceApiCommunicator, Session session,
            int currentProgress, int totalDeviceCount)
        {
            var processedDeviceCount = 0;

            //subscribing to the event
            deviceApiCommunicator.GetDevicesBySpocProgress += (s, e) =>
            {
                processedDeviceCount += e.ProcessedDeviceCount;
                SessionUpdateProgress?.Invoke(this,
                    new SessionUpdateProgressEventArgs(session.Id,
                        (int)((100 - currentProgress) * ((double)processedDeviceCount / totalDeviceCount) + currentProgress)));
            };

            // Servers are fetched one after another. Each device gets a migration row with a
            // source server and no target yet.
            foreach (var terminalServer in session.TerminalServers)
            {
                var devicesDtoListTask = deviceApiCommunicator.GetDevicesBySpocAsync(terminalServer.SpocGuid);
                foreach (var deviceDto in await devicesDtoListTask.ConfigureAwait(false))
                {
                    log.Debug(
                        "Adding device [{DeviceGuid}]:[{DeviceName}]:[{DeviceNetworkAddress}] " +
                        "for migration from TS [{TerminalServerHost}]",
                        deviceDto.Guid, deviceDto.Name, deviceDto.NetworkAddress, terminalServer.Host);
                    session.DeviceMigrations.Add(new DeviceMigration
                    {
                        DeviceNetworkAddress = deviceDto.NetworkAddress,
                        DeviceName = deviceDto.Name,
                        DeviceGuid = deviceDto.Guid,
                        SourceTerminalServer = terminalServer,
                        Session = session
                    });
                }
            }
        }

        /// <summary>
        /// The step shrinks as progress grows and stops at 40. Starting from 1, it takes 5 groups
        /// to pass 10, 9 more to reach 20, 20 to reach 30, and about 34 to pass 40. After that the
        /// value stays the same.
        /// </summary>
        private static double GetSpocGroupLoadingProgress(double previous)
        {
            if (previous < 10)
            {
                previous += 2;
            }
            else if (previous >= 10 && previous < 20)
            {
                previous += 1;
            }
            else if (previous >= 20 && previous < 30)
            {
                previous += 0.5;
            }
            else if (previous >= 30 && previous < 40)
            {
                previous += 0.3;
            }

            return previous;
        }
    }
}
