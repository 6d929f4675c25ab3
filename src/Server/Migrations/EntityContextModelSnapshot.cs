/*
 * Records the entity model as EF Core last saw it, including both the CertificateError and the
 * Thumbprint columns. When a new migration is added, the tooling compares the current model with
 * this one to work out the schema change, then rewrites this file. Each table is declared first
 * with its columns, keys and indexes. A second block for each dependent entity then sets up its
 * foreign keys. Editing this by hand changes what the next generated migration contains.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Server.Entities;

namespace Server.Migrations
{
    [DbContext(typeof(EntityContext))]
    partial class EntityContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version that produced this model.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.0-rtm-26452");

            modelBuilder.Entity("Server.Entities.CertificateDetail", b =>
                {
                    // EF treats an Id of 0 as unset and lets the database assign the key on
                    // insert.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ErrorStrings");

                    b.Property<bool>("IsAccepted");

                    b.Property<string>("Issuer");

                    b.Property<DateTime>("NotAfter");

                    b.Property<DateTime>("NotBefore");

                    b.Property<string>("SerialNumber");

                    // SessionId is a plain integer column here, with no relationship or index, so
                    // the database does not check which session it names.
                    b.Property<int>("SessionId");

                    b.Property<string>("Subject");

                    b.Property<string>("Thumbprint");

                    b.HasKey("Id");

                    b.ToTable("CertificateDetails");
                });

            modelBuilder.Entity("Server.Entities.CertificateGlobalSettings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IgnoreAllCertificateErrors");

                    // No unique index is configured, so several rows may share a SessionId.
                    b.Property<int>("SessionId");

                    b.HasKey("Id");

                    b.ToTable("CertificateGlobalSettings");
                });

            modelBuilder.Entity("Server.Entities.DeviceMigration", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DeviceGuid");

                    b.Property<string>("DeviceName");

                    b.Property<string>("DeviceNetworkAddress");

                    // The MigrationResult enum is stored as its integer value, so renumbering its
                    // members changes the meaning of existing rows.
                    b.Property<int>("MigrationResult");

                    b.Property<string>("MigrationResultMessage");

                    b.Property<TimeSpan?>("RepeatEach");

                    // ScheduledAt, its offset and RepeatEach can each be null independently;
                    // nothing in the model ties them together.
                    b.Property<DateTime?>("ScheduledAt");

                    b.Property<int?>("ScheduledAtTimeZoneOffset");

                    b.Property<int>("SessionId");

                    b.Property<int>("SourceTerminalServerId");

                    b.Property<int?>("TargetTerminalServerId");

                    b.HasKey("Id");

                    // Each foreign key column gets its own non-unique index.
                    b.HasIndex("SessionId");

                    b.HasIndex("SourceTerminalServerId");

                    b.HasIndex("TargetTerminalServerId");

                    b.ToTable("DeviceMigrations");
                });

            modelBuilder.Entity("Server.Entities.OperationProgress", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Kind");

                    b.Property<int>("ProgressPercent");

                    b.Property<int>("SessionId");

                    b.HasKey("Id");

                    b.ToTable("OperationProgress");
                });

            modelBuilder.Entity("Server.Entities.Session", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Hostname");

                    b.Property<int>("MigrationType");

                    b.Property<string>("Username");

                    b.HasKey("Id");

                    b.ToTable("Sessions");
                });

            modelBuilder.Entity("Server.Entities.SpocGroup", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.Property<int>("SessionId");

                    b.HasKey("Id");

                    b.HasIndex("SessionId");

                    b.ToTable("SpocGroups");
                });

            modelBuilder.Entity("Server.Entities.TerminalServer", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("CertificateError");

                    b.Property<string>("Host");

                    b.Property<bool>("IsMigrationTarget");

                    b.Property<int>("Port");

                    b.Property<int>("SessionId");

                    b.Property<int>("SpocGroupId");

                    b.Property<string>("SpocGuid");

                    // Matches the column added by the Thumbprint migration, just as
                    // CertificateError above matches the earlier migration.
                    b.Property<string>("Thumbprint");

                    b.HasKey("Id");

                    b.HasIndex("SessionId");

                    // Unique over four columns. For example, in SpocGroup 1, host "a" on port 443
                    // may appear once with IsMigrationTarget false and once with it true; a third
                    // such row is rejected.
                    b.HasIndex("SpocGroupId", "Host", "IsMigrationTarget", "Port")
                        .IsUnique();

                    b.ToTable("TerminalServers");
                });

            modelBuilder.Entity("Server.Entities.DeviceMigration", b =>
                {
                    // Restrict makes deleting a Session fail while any DeviceMigration still
                    // references it.
                    b.HasOne("Server.Entities.Session", "Session")
                        .WithMany("DeviceMigrations")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Likewise, a terminal server that is still some device's source cannot be
                    // deleted.
                    b.HasOne("Server.Entities.TerminalServer", "SourceTerminalServer")
                        .WithMany("OriginalDevices")
                        .HasForeignKey("SourceTerminalServerId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // No delete behaviour is set for this optional link, so EF Core's default for
                    // optional relationships applies instead of Restrict.
                    b.HasOne("Server.Entities.TerminalServer", "TargetTerminalServer")
                        .WithMany("MigratedDevices")
                        .HasForeignKey("TargetTerminalServerId");
                });

            modelBuilder.Entity("Server.Entities.SpocGroup", b =>
                {
                    b.HasOne("Server.Entities.Session", "Session")
                        .WithMany("SpocGroups")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Server.Entities.TerminalServer", b =>
                {
                    // Sessions and SpocGroups cannot be deleted while terminal servers reference
                    // them. Removing a whole session means deleting its device migrations, then
                    // its terminal servers, then its SpocGroups, and finally the session.
                    b.HasOne("Server.Entities.Session", "Session")
                        .WithMany("TerminalServers")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Server.Entities.SpocGroup", "SpocGroup")
                        .WithMany("TerminalServers")
                        .HasForeignKey("SpocGroupId")
                        .OnDelete(DeleteBehavior.Restrict);
                });
#pragma warning restore 612, 618
        }
    }
}
