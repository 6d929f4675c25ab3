/*
 * Stores and reads per-session certificate trust data through Entity Framework: a global "ignore
 * all certificate errors" flag, recorded certificate details keyed by session and thumbprint, and
 * acceptance of a single certificate. Each public method takes the same instance lock, opens a
 * fresh DI scope, resolves an EntityContext from it and disposes both before returning, so no
 * context or tracked entity outlives a call. Accepting a certificate or turning on the global flag
 * also clears CertificateError on the affected terminal servers in the same SaveChanges.
 */
using System;
using System.Linq;
using Server.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using Server.BusinessLogic.Interfaces;

namespace Server.BusinessLogic
{
    public class CertificateManager : ICertificateManager
    {
        private readonly IServiceProvider serviceProvider;
        private readonly Serilog.ILogger log;
        /// <summary>
        /// Single lock shared by every method, so reads and read-then-write sequences on this
        /// instance run one at a time; it does not coordinate with other instances or processes.
        /// </summary>
        private readonly object locker;

        public CertificateManager(IServiceProvider serviceProvider, Serilog.ILogger logger)
        {
            this.log = logger.ForContext<CertificateManager>();
            this.locker = new object();
            this.serviceProvider = serviceProvider;
        }

        public bool IgnoreAllCertificateErrors(int sessionId)
        {
            CertificateGlobalSettings setting;
            lock (this.locker)
            {
                using (var scope = this.serviceProvider.CreateScope())
                using (var entityContext = scope.ServiceProvider.GetService<EntityContext>())
                    setting = entityContext.CertificateGlobalSettings.SingleOrDefault(s => s.SessionId == sessionId);
            }
            // A session with no settings row counts as false, as does a row whose flag is false.
            return setting?.IgnoreAllCertificateErrors == true;
        }

        public void SetIgnoreAllCertificateErrors(int sessionId, bool value)
        {
            lock (this.locker)
            {
                using (var scope = this.serviceProvider.CreateScope())
                using (var entityContext = scope.ServiceProvider.GetService<EntityContext>())
                {
                    // SingleOrDefault throws if more than one settings row exists for the session,
                    // so at most one row per session is expected; the insert below keeps a missing
                    // row from being duplicated within this lock.
                    var setting = entityContext.CertificateGlobalSettings.SingleOrDefault(s => s.SessionId == sessionId);
                    if (setting == null)
                    {
                        setting = new CertificateGlobalSettings()
                        {
                            SessionId = sessionId
                        };
                        entityContext.Add(setting);
                    }
                    log.Debug("Setting IgnoreAllCertificateErrors to [{Value}]", value);
                    setting.IgnoreAllCertificateErrors = value;
                    // Only turning the flag on touches terminal servers: every server in the
                    // session has its error cleared, while turning it off leaves existing
                    // CertificateError values as they are.
                    if (value)
                    {
                        var terminalServers = entityContext.TerminalServers
                            .Where(ts => ts.SessionId == sessionId);
                        foreach (var terminalServer in terminalServers)
                            terminalServer.CertificateError = false;
                    }
                    entityContext.SaveChanges();
                }
            }
        }

        public void AddDetails(int sessionId, CertificateDetail detail)
        {
            lock (this.locker)
            {
                using (var scope = this.serviceProvider.CreateScope())
                using (var entityContext = scope.ServiceProvider.GetService<EntityContext>())
                {
                    // Duplicates are decided by the (session, thumbprint) pair, so the same
                    // certificate can be stored once for each session.
                    var found = entityContext.CertificateDetails.SingleOrDefault(d => d.SessionId == sessionId && d.Thumbprint == detail.Thumbprint);
                    if (found != null)
                    {
                        log.Warning("Trying to add certificate detail [{Thumbprint}] which already exists -- skipping", detail.Thumbprint);
                        return;
                    }

                    // The caller's object is changed in place and becomes tracked by this
                    // short-lived context, so after the call its SessionId matches the session
                    // passed in.
                    detail.SessionId = sessionId;
                    entityContext.CertificateDetails.Add(detail);
                    entityContext.SaveChanges();
                }
            }
        }

        public CertificateDetail GetDetails(int sessionId, string thumbprint)
        {
            CertificateDetail detail;
            lock (this.locker)
            {
                using (var scope = this.serviceProvider.CreateScope())
                using (var entityContext = scope.ServiceProvider.GetService<EntityContext>())
                    detail = entityContext.CertificateDetails
                        .SingleOrDefault(d => d.SessionId == sessionId && d.Thumbprint == thumbprint);
            }
            // The entity comes from a disposed context, so navigation properties are not lazily
            // loaded afterwards.
            return detail;
        }

        public bool Accept(int sessionId, string thumbprint)
        {
            bool status;
            lock (this.locker)
            {
                using (var scope = this.serviceProvider.CreateScope())
                using (var entityContext = scope.ServiceProvider.GetService<EntityContext>())
                {
                    var entry = entityContext.CertificateDetails
                        .SingleOrDefault(d => d.SessionId == sessionId && d.Thumbprint == thumbprint);

                    if (entry == null)
                    {
                        log.Warning("Trying to accept unknown certificate detail [{Thumbprint}] -- ignoring", thumbprint);
                        // Returning from inside the lock and using blocks still releases the lock
                        // and disposes the scope and context.
                        return false;
                    }
                    else
                    {
                        log.Debug("Accepting certificate detail [{Thumbprint}]", thumbprint);
                        // Only servers in this session whose stored thumbprint equals the accepted
                        // one are cleared; e.g. accepting thumbprint "A" leaves a server with
                        // thumbprint "B" still marked with an error.
                        foreach (var terminalServer in entityContext.TerminalServers
                            .Where(ts => ts.SessionId == sessionId && ts.Thumbprint == thumbprint))
                        {
                            terminalServer.CertificateError = false;
                        }
                        entry.IsAccepted = true;
                        entityContext.SaveChanges();
                        status = true;
                    }
                }
            }
            return status;
        }
    }
}
