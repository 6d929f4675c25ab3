/*
 * EF Core context over a SQLite file whose path comes from the filename provider. Constructing the
 * context creates and migrates the database when the file is missing, so the constructor must set
 * the path before that call. OnConfiguring points SQLite at the same path, and the conventions
 * mark every DateTime read back as UTC. The model adds one unique index on terminal servers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;
using Server.Configuration;
using System;
using System.Dynamic;
using System.IO;

namespace Server.Entities
{
    public class EntityContext : DbContext
    {
        private readonly string dbFilePath;
        private readonly ILogger log;
        public readonly DateTime CreatedOn;

        public DbSet<Session> Sessions { get; set; }
        public DbSet<OperationProgress> OperationProgress { get; set; }
        public DbSet<DeviceMigration> DeviceMigrations { get; set; }
        public DbSet<SpocGroup> SpocGroups { get; set; }
        public DbSet<TerminalServer> TerminalServers { get; set; }
        public DbSet<CertificateGlobalSettings> CertificateGlobalSettings { get; set; }
        public DbSet<CertificateDetail> CertificateDetails { get; set; }

        public EntityContext(IDbFilenameProvider dbFileNameProvider, ILogger logger)
        {
            this.log = logger.ForContext<EntityContext>();
            this.dbFilePath = dbFileNameProvider.GetPath();
            // Records the local time of construction, not UTC.
            this.CreatedOn = DateTime.Now;
            this.EnsureDatabaseExists();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={dbFilePath}");

            // The model snapshot was written by EF Core 2.0 and differs from today's model;
            // TerminalServerController includes its devices' terminal servers, which lead back to the one it loads
            optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning, CoreEventId.NavigationBaseIncludeIgnored));
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // To normalize the dates after reading from database
            configurationBuilder.Properties<DateTime>().HaveConversion<MigrationEntityMaterializerSource>();
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Terminal servers are unique per group on host, port and role, so the same host and
            // port may appear once as a source and once as a target within a spoc group.
            builder.Entity<TerminalServer>().HasIndex(ts => new { ts.SpocGroupId, ts.Host, ts.IsMigrationTarget, ts.Port }).IsUnique();
        }

        public void EnsureDatabaseExists(bool createEmpty = false)
        {
            // With createEmpty true, File.Create truncates an existing file and the schema is
            // migrated from scratch. Otherwise an existing file is left untouched and no
            // migrations are applied to it here.
            if (createEmpty || !(File.Exists(this.dbFilePath)))
            {
                var dirPath = Path.GetDirectoryName(this.dbFilePath);
                if (!string.IsNullOrWhiteSpace(dirPath) && !Directory.Exists(dirPath))
                {
                    log.Information("Creating DB file folder [{DirPath}]", dirPath);
                    Directory.CreateDirectory(dirPath);
                }

                log.Information("Creating DB file [{DbFilePath}]", dbFilePath);
                File.Create(this.dbFilePath).Dispose();

                log.Information("Initializing DB file [{DbFilePath}]", dbFilePath);
                // Migrate on the new empty file builds the whole schema from the migrations.
                this.Database.Migrate();
            }
        }
    }
}
