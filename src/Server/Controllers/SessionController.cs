/*
 * Serves HTTP endpoints that read a migration session's stored data, create or refresh a session
 * from a host, and clear a session. Read actions query the shared EntityContext and wrap the
 * results in view models. PutAsync does the main work: GetSession finds or builds the session, and
 * InitializeOperationProgress ensures a progress row exists. It then authorizes against the host
 * and calls StartScheduleChecker. When a migration type is chosen, it refreshes the session from
 * the server and, for Upgrade, adds target terminal servers. During the refresh a handler writes
 * progress into the row that GetUpdateProgress reads, and later SaveChanges calls persist
 * everything tracked on the context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Server.BusinessLogic;
using Server.BusinessLogic.Exceptions;
using Server.BusinessLogic.Interfaces;
using Server.Configuration;
using Server.Entities;
using Server.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using static Server.Entities.MigrationResult;

namespace Server.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Session", so these actions sit under api/Session. Search
    /// overrides this with the absolute route "/search".
    /// </summary>
    [Route("api/[controller]")]
    public class SessionController : BaseController
    {
        /// <summary>
        /// Shared by every action and by the progress handler. Changes to tracked entities are only
        /// persisted at the next SaveChanges on this same context, wherever that call happens.
        /// </summary>
        private readonly EntityContext entityContext;
        private readonly ISessionBuilder sessionBuilder;
        private readonly IDataExporter dataExporter;
        private readonly IMigrationManager migrationManager;

        private readonly ILogger log;

        public SessionController(EntityContext entityContext, ISessionBuilder sessionBuilder, IDataExporter dataExporter, IMigrationManager migrationManager, ILogger logger)
        {
            // ForContext tags every event from this logger with the controller type as its source
            // context.
            this.log = logger.ForContext<SessionController>();
            this.entityContext = entityContext;
            this.sessionBuilder = sessionBuilder;
            this.dataExporter = dataExporter;
            this.migrationManager = migrationManager;
        }

        [HttpGet("version")]
        public IActionResult GetVersion()
        {
            return OkResult(this.GetAssemblyVersion());
        }

        [HttpGet]
        public IActionResult Get()
        {
            try
            {
                // Passes null for the migration-created flag instead of running a per-session
                // query, unlike Get(id).
                var sessions = entityContext.Sessions.Select(s => new SessionViewModel(s, null));

                // Materializing inside the try makes database errors surface here, where the catch
                // turns them into an error result.
                var sessionModels = sessions.ToList();
                log.Debug("Sessions count: [{Count}]", sessionModels.Count);
                return OkResult(sessionModels);
            }
            catch (Exception e)
            {
                log.Error(e, "Getting all session failed");
                // Returns the full exception text, not only the message as some other actions do.
                return ErrorResult(e.ToString());
            }
        }

        [HttpGet("{id}")]
        public IActionResult Get(int id)
        {
            try
            {
                // SingleOrDefault throws if more than one session has this id; the catch below
                // handles that.
                var session = entityContext.Sessions.SingleOrDefault(s => s.Id == id);
                if (session != null)
                {
                    // A migration counts as created once any device migration of the session has a
                    // target terminal server. PutAsync's Upgrade branch assigns those targets.
                    var migrationCreated = entityContext.DeviceMigrations.Any(dm => dm.SessionId.Equals(session.Id) && dm.TargetTerminalServerId != null);
                    log.Debug("Session [{Id}] found", id);
                    return OkResult(new SessionViewModel(session, migrationCreated));
                }

                log.Debug("Session [{Id}] not found", id);
                // An unknown id is not treated as an error here: the result is OK with a null
                // body. GetUpdateProgress instead reports an error.
                return OkResult(null);
            }
            catch (Exception e)
            {
                log.Error(e, "Error while getting session {Id}", id);
                return ErrorResult(e.ToString());
            }
        }

        [HttpGet("{id}/updateProgress")]
        public IActionResult GetUpdateProgress(int id)
        {
            try
            {
                var session = entityContext.Sessions.SingleOrDefault(s => s.Id == id);
                if (session != null)
                {
                    log.Debug("Session [{Id}] found", id);
                    // This row is created by InitializeOperationProgress and overwritten by the
                    // handler in InitializeProgressUpdateHandlingAsync.
                    var progress = entityContext.OperationProgress.SingleOrDefault(s => s.SessionId == session.Id && s.Kind == OperationProgress.SessionUpdate);
                    // With no progress row the session reports 100. For example, a session that
                    // never went through PutAsync reads as complete.
                    return OkResult(progress?.ProgressPercent ?? 100);
                }

                log.Debug("Session [{Id}] not found", id);
                return ErrorResult($"Session [{id}] not found.");
            }
            catch (Exception e)
            {
                log.Error(e, "Error while getting session {Id}", id);
                return ErrorResult(e.ToString());
            }
        }

        [HttpGet("{sessionId}/spocGroup")]
        public IActionResult GetSpocGroup(int sessionId)
        {
            try
            {
                // An unknown session id yields an empty list, not an error.
                var spocGroups = entityContext.SpocGroups.Where(s => s.SessionId == sessionId).ToList();
                log.Debug("SPOC group count for session [{Id}]: [{Count}]", sessionId, spocGroups.Count);
                return OkResult(new SpocGroupListViewModel(spocGroups));
            }
            catch (Exception e)
            {
                log.Error(e, "Getting SPOC groups for session {Id} failed", sessionId);
            }

            // Reached only when the query threw, since the try block returns on success.
            return ErrorResult($"SPOC groups for session {sessionId} not found");
        }

        [HttpGet("{sessionId}/terminalServer/target")]
        public IActionResult GetTargetTerminalServer(int sessionId)
        {
            try
            {
                // Eager-loads each target's migrated devices and each device's source server, so
                // these navigation properties are filled when the view model is built.
                var targetTerminalServers = entityContext.TerminalServers.Include(ts => ts.MigratedDevices).ThenInclude(md => md.SourceTerminalServer).Where(ts => ts.SessionId == sessionId && ts.IsMigrationTarget).ToList();
                log.Debug("Target terminal server count for session [{Id}]: [{Count}]", sessionId, targetTerminalServers.Count);
                return OkResult(new TerminalServerListViewModel(targetTerminalServers));
            }
            catch (Exception e)
            {
                log.Error(e, "Getting target terminal servers for session {Id} failed", sessionId);
            }
            return ErrorResult($"Target terminal servers for session {sessionId} not found");
        }


        [HttpGet("{sessionId}/terminalServer/source")]
        public IActionResult GetSourceTerminalServer(int sessionId)
        {
            try
            {
                // Source servers are those with IsMigrationTarget false. Only their original
                // devices are loaded.
                var sourceTerminalServers = entityContext.TerminalServers.Include(ts => ts.OriginalDevices).Where(ts => ts.SessionId == sessionId && !ts.IsMigrationTarget).ToList();
                log.Debug("Source terminal server count for session [{Id}]: [{Count}]", sessionId, sourceTerminalServers.Count);
                return OkResult(new TerminalServerListViewModel(sourceTerminalServers));
            }
            catch (Exception e)
            {
                log.Error(e, "Getting source terminal servers for session {Id} failed", sessionId);
            }
            return ErrorResult($"Source terminal servers for session {sessionId} not found");
        }

        [HttpGet("{sessionId}/device")]
        public IActionResult GetDevice(int sessionId)
        {
            try
            {
                // Returns every device migration of the session, including those with no target
                // server yet.
                var devices = entityContext.DeviceMigrations
                    .Include(dm => dm.TargetTerminalServer)
                    .Include(dm => dm.SourceTerminalServer)
                    .Where(dm => dm.SessionId == sessionId)
                    .ToList();

                log.Debug("Device count for session [{Id}]: [{Count}]", sessionId, devices.Count);
                return OkResult(new DeviceListViewModel(devices));
            }
            catch (Exception e)
            {
                log.Error(e, "Getting devices for session {Id} failed", sessionId);
            }
            return ErrorResult($"Devices for session {sessionId} not found");
        }

        [HttpGet("{sessionId}/migration")]
        public IActionResult GetMigration(int sessionId)
        {
            try
            {
                // Only migrations with a target assigned are returned, using the same test as the
                // migration-created flag in Get(id).
                var migration = entityContext.DeviceMigrations.Where(dm => dm.SessionId == sessionId && dm.TargetTerminalServerId != null).ToList();

                log.Debug("Device migration count for session [{Id}]: [{Count}]", sessionId, migration.Count);
                return OkResult(new MigrationListViewModel(migration));
            }
            catch (Exception e)
            {
                log.Error(e, "Getting device migrations for session [{Id}] failed", sessionId);
            }
            return ErrorResult($"Device migrations for session [{sessionId}] not found");
        }

        [HttpGet("{sessionId}/migration/schedule")]
        public IActionResult GetMigrationScheduleData(int sessionId)
        {
            try
            {
                // Same filter as GetMigration, projected into the schedule view model instead.
                var deviceMigrations = entityContext.DeviceMigrations
                    .Where(dm => dm.SessionId == sessionId && dm.TargetTerminalServerId != null).ToList();

                log.Debug("Device migration schedule count for session [{Id}]: [{Count}]", sessionId, deviceMigrations.Count);
                return OkResult(new MigrationScheduleListViewModel(deviceMigrations));
            }
            catch (Exception e)
            {
                log.Error(e, "Getting device migration schedules for session {Id} failed", sessionId);
            }
            return ErrorResult($"Device migration schedules for session [{sessionId}] not found.");
        }

        [HttpGet("{sessionId}/report")]
        public IActionResult GetReport(int sessionId)
        {
            try
            {
                // The exporter builds the report from this controller's context. On failure only
                // the exception message is returned.
                var model = dataExporter.GetOverallReportModel(entityContext, sessionId);
                return OkResult(model);
            }
            catch (Exception e)
            {
                log.Error(e, "Getting report for session {Id} failed", sessionId);
                return ErrorResult(e.Message);
            }
        }

        [HttpPost("/search")]
        public IActionResult Search([FromBody]SessionViewModel sessionVM)
        {
            // At least one of hostname or username must be non-empty for a search to run.
            if (sessionVM != null && (!string.IsNullOrEmpty(sessionVM.Hostname) || !string.IsNullOrEmpty(sessionVM.Username)))
            {
                try
                {
                    // AsEnumerable loads all sessions into memory, so the invariant-culture,
                    // case-insensitive comparison runs in .NET rather than in the database. A
                    // session matches on either field: a stored Hostname "HOST1" matches a request
                    // for "host1" whatever the username.
                    var sessions = entityContext.Sessions.AsEnumerable().Where(s => s.Hostname.Equals(sessionVM.Hostname, StringComparison.InvariantCultureIgnoreCase) || s.Username.Equals(sessionVM.Username, StringComparison.InvariantCultureIgnoreCase)).Select(s => new SessionViewModel(s, null));

                    var sessionModels = sessions.ToList();
                    log.Debug("Sessions count: [{Count}]", sessionModels.Count);
                    return OkResult(sessionModels);
                }
                catch (Exception e)
                {
                    log.Error(e, "Searching session failed");
                    return ErrorResult(e.Message);
                }
            }

            // Reached when the body is missing or carries neither hostname nor username.
            log.Error("Session VM is null or empty");
            return BadRequestResult("Incorrect input data");
        }

        [HttpPut]
        public async Task<IActionResult> PutAsync([FromBody]SessionViewModel sessionVm)
        {
            // Unlike Search, updating needs both username and hostname.
            if (sessionVm == null || string.IsNullOrEmpty(sessionVm.Username) || string.IsNullOrEmpty(sessionVm.Hostname))
            {
                log.Error("Session VM is null or empty");
                return BadRequestResult("Incorrect input data");
            }

            try
            {
                // Finds the session by hostname and username, or builds and saves a new one, so it
                // has an Id before the progress row refers to it.
                var session = GetSession(sessionVm.Hostname, sessionVm.Username, sessionVm.Password);
                // From here the progress row exists, so GetUpdateProgress reports the stored value
                // instead of the 100 fallback.
                var operationProgress = InitializeOperationProgress(session);
                // Authorization runs after GetSession and InitializeOperationProgress have already
                // saved their rows. A failed check returns an error but leaves those rows in the
                // database.
                var authorized = await sessionBuilder.CanSuccessfullyAuthorizeAsync(session, sessionVm.Hostname, sessionVm.Username,
                        sessionVm.Password)
                    .ConfigureAwait(false);
                if (!authorized)
                {
                    log.Error("Credentials are not valid.");
                    return ErrorResult("Credentials are not valid.");
                }

                log.Debug("Found session [{Id}] for [{Hostname}]", session.Id, sessionVm.Hostname);

                try
                {
                    // Runs on every authorized request, before the migration type is checked. The
                    // resets it makes are saved by a later SaveChanges in this method.
                    StartScheduleChecker(sessionVm.Username, sessionVm.Password);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Migration schedule runner not started!");
                    return ErrorResult(ex.Message);
                }

                // NotSelected skips the server refresh. SaveChanges still persists the rescheduled
                // migrations from StartScheduleChecker.
                if (sessionVm.MigrationType == MigrationTypeEnum.NotSelected)
                {
                    this.entityContext.SaveChanges();
                    return OkResult(new SessionViewModel(session));
                }

                // The refresh must finish before targets are created, so the loop below works on
                // the updated terminal servers and device migrations.
                await this.InitializeProgressUpdateHandlingAsync(session, sessionVm.Hostname, sessionVm.Username,
                        sessionVm.Password, operationProgress)
                    .ConfigureAwait(false);

                // create target terminal servers
                session.MigrationType = sessionVm.MigrationType;
                // For Upgrade, each source server gets a target on the same host. A port of 0 or
                // less falls back to Globals.DefaultTerminalServerPort.
                if (session.MigrationType == MigrationTypeEnum.Upgrade)
                {
                    // The snapshot is needed because the loop adds to session.TerminalServers.
                    // Enumerating that collection directly while adding to it would throw
                    // InvalidOperationException.
                    var sourceTerminalServers = session.TerminalServers.ToList();
                    foreach (var sourceTerminalServer in sourceTerminalServers)
                    {
                        TerminalServer targetTerminalServer = new TerminalServer
                        {
                            Host = sourceTerminalServer.Host,
                            IsMigrationTarget = true,
                            Port = sourceTerminalServer.Port > 0 ? sourceTerminalServer.Port : Globals.DefaultTerminalServerPort,
                            Session = sourceTerminalServer.Session,
                            SpocGroup = sourceTerminalServer.SpocGroup
                        };
                        session.TerminalServers.Add(targetTerminalServer);

                        // Device migrations are matched to their source by entity reference, then
                        // pointed at the new target. After saving they appear in GetMigration and
                        // the schedule endpoint.
                        var deviceMigrationsToSetTarget = session.DeviceMigrations.Where(dm => dm.SourceTerminalServer == sourceTerminalServer).ToList();
                        foreach (var deviceMigration in deviceMigrationsToSetTarget)
                        {
                            deviceMigration.TargetTerminalServer = targetTerminalServer;
                        }
                    }
                }
                // One SaveChanges persists the new targets, the reassigned migrations, the
                // migration type and any rescheduling.
                this.entityContext.SaveChanges();
                return OkResult(new SessionViewModel(session));

            }
            catch (InvalidCertificateException e)
            {
                // Certificate failures return the certificate details through a dedicated result
                // instead of a generic error.
                log.Error(e, "Certificate not valid for [{Hostname}].", sessionVm.Hostname);
                return CertErrorResult(new CertificateDetailViewModel(e.CertificateDetail));
            }
            catch (DeviceApiConnectionException e)
            {
                // Connection failures to the device API map to their own result type. Their
                // handler must stay above the general Exception catch to be reached.
                log.Error(e, "Connection to [{Hostname}] failed.", sessionVm.Hostname);
                return DeviceApiConnectionFailedResult(e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                // Authorization refusals raised during the update map to the unauthorized result,
                // carrying the exception message.
                log.Error(e, "Unauthorized access to [{Hostname}].", sessionVm.Hostname);
                return UnauthorizedAccessResult(e.Message);
            }
            catch (Exception e)
            {
                log.Error(e, "Updating session for host [{Hostname}] failed.", sessionVm.Hostname);
                return ErrorResult(e.Message);
            }
        }

        [HttpDelete("{sessionId}")]
        public IActionResult Delete(int sessionId)
        {
            try
            {
                // The collections are loaded so that replacing them below lets the change tracker
                // see the existing children as removed from the session.
                var session = entityContext.Sessions
                    .Include(s => s.DeviceMigrations)
                    .Include(s => s.TerminalServers)
                    .Include(s => s.SpocGroups)
                    .SingleOrDefault(s => s.Id == sessionId);
                if (session == null)
                {
                    log.Debug("Session [{Id}] not found", sessionId);
                    return ErrorResult($"Session [{sessionId}] not found.");
                }

                // The session row itself is kept; it is reset to an empty, NotSelected state.
                session.MigrationType = MigrationTypeEnum.NotSelected;
                session.DeviceMigrations = new List<DeviceMigration>();
                session.SpocGroups = new List<SpocGroup>();
                session.TerminalServers = new List<TerminalServer>();
                entityContext.SaveChanges();

                return OkResult(new SessionViewModel(session));
            }
            catch (Exception e)
            {
                log.Error(e, "Cleaning session for session [{sessionId}] failed", sessionId);
                return ErrorResult(e.Message);
            }
        }

        private void StartScheduleChecker(string username, string password)
        {
            // Unfinished means Waiting or InProgress, across all sessions, not only the one in the
            // request.
            var unfinishedMigrations = entityContext.DeviceMigrations
                .Include(dm => dm.SourceTerminalServer)
                .Include(dm => dm.TargetTerminalServer)
                .Include(dm => dm.Session)
                .Where(dm => dm.MigrationResult == Waiting || dm.MigrationResult == InProgress)
                .ToList();
            if (unfinishedMigrations.Count > 0)
            {
                log.Information("Reschedule unfinished migrations.");
                // Each unfinished migration becomes NotStarted, scheduled at the current UTC time.
                // An InProgress migration is thus queued again immediately. Nothing is saved here.
                unfinishedMigrations.ForEach(um =>
                {
                    um.MigrationResult = NotStarted;
                    um.ScheduledAt = DateTime.UtcNow;
                });
            }

            // The monitor is started with the request's credentials whether or not anything was
            // rescheduled.
            migrationManager.StartMonitor(username, password);
        }

        private Session GetSession(string hostname, string username, string password)
        {
            // The collections are included because PutAsync later reads TerminalServers and
            // DeviceMigrations from this session.
            var session = entityContext.Sessions
                .Include(s => s.DeviceMigrations)
                .Include(s => s.TerminalServers)
                .Include(s => s.SpocGroups)
                .SingleOrDefault(s => s.Hostname == hostname && s.Username == username);

            if (session == null)
            {
                log.Debug("Session for [{Hostname}] not found, building new session", hostname);
                // A new session is saved at once so that it gets its Id before later steps use it.
                session = sessionBuilder.Build(hostname, username, password);

                this.entityContext.Add(session);
                this.entityContext.SaveChanges();
            }

            return session;
        }

        private OperationProgress InitializeOperationProgress(Session session)
        {
            // One row is kept per session and kind. SingleOrDefault throws if duplicates exist.
            var progress = entityContext.OperationProgress.SingleOrDefault(s => s.SessionId == session.Id && s.Kind == OperationProgress.SessionUpdate);
            if (progress == null)
            {
                progress = new OperationProgress { SessionId = session.Id, Kind = OperationProgress.SessionUpdate };
                entityContext.Add(progress);
                entityContext.SaveChanges();
            }

            return progress;
        }

        private async Task InitializeProgressUpdateHandlingAsync(Session session, string hostname, string username,
            string password, OperationProgress operationProgress)
        {
            // Each event stores the percent and saves immediately, so another request can read
            // intermediate values through GetUpdateProgress. Each save also persists any other
            // pending changes on the shared context.
            void Handler(object sender, SessionUpdateProgressEventArgs e)
            {
                log.Debug("Sessions update progress: [{Progress}]", e.ProgressPercent);
                operationProgress.ProgressPercent = e.ProgressPercent;
                this.entityContext.Update(operationProgress);
                this.entityContext.SaveChanges();
            }

            try
            {
                // Subscribing before the update starts makes sure no progress events are missed.
                sessionBuilder.SessionUpdateProgress += Handler;
                await this.sessionBuilder.UpdateFromServerAsync(session, hostname, username, password).ConfigureAwait(false);
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from outliving this request. The
                // forced 100 that follows is written even when the update threw, before the
                // exception reaches PutAsync's catch.
                sessionBuilder.SessionUpdateProgress -= Handler;
                Handler(null, new SessionUpdateProgressEventArgs(session.Id, 100));
            }
        }

        private string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }
    }
}
