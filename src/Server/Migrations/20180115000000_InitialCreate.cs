/*
 * Builds the initial SQLite schema for the server's entity context: seven tables with
 * autoincrement integer keys, the foreign keys that tie spoc groups, terminal servers and device
 * migrations to sessions and to each other, and indexes on those key columns. Up creates the
 * tables in dependency order, so every foreign key names a table that already exists: Sessions,
 * then SpocGroups, then TerminalServers, then DeviceMigrations. Down drops referencing tables
 * ahead of the tables they reference. CertificateDetails, CertificateGlobalSettings and
 * OperationProgress carry a SessionId column but no foreign key, so the database does not enforce
 * their link to a session.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Server.Entities;

namespace Server.Migrations
{
    [DbContext(typeof(EntityContext))]
    [Migration("20180115000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The SQLite provider keeps DateTime values as TEXT and bool values as INTEGER 0/1,
            // which is why NotAfter, NotBefore and IsAccepted have these column types. The
            // Sqlite:Autoincrement annotation makes Id an AUTOINCREMENT rowid, so an id freed by a
            // deleted row is not handed out again.
            migrationBuilder.CreateTable(
                name: "CertificateDetails",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ErrorStrings = table.Column<string>(type: "TEXT", nullable: true),
                    IsAccepted = table.Column<bool>(type: "INTEGER", nullable: false),
                    Issuer = table.Column<string>(type: "TEXT", nullable: true),
                    NotAfter = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NotBefore = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    Thumbprint = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CertificateDetails", x => x.Id);
                });

            // SessionId has no unique index here, so the schema itself allows more than one
            // settings row for the same session.
            migrationBuilder.CreateTable(
                name: "CertificateGlobalSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IgnoreAllCertificateErrors = table.Column<bool>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CertificateGlobalSettings", x => x.Id);
                });

            // ProgressPercent is a plain INTEGER with no check constraint, so the schema does not
            // hold it to a 0 to 100 range.
            migrationBuilder.CreateTable(
                name: "OperationProgress",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<string>(type: "TEXT", nullable: true),
                    ProgressPercent = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OperationProgress", x => x.Id);
                });

            // MigrationType is stored as a number, so any values the application maps onto it must
            // keep their numbers for existing rows to read back the same.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Hostname = table.Column<string>(type: "TEXT", nullable: true),
                    MigrationType = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SpocGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpocGroups", x => x.Id);
                    // With Restrict, a session that still has spoc groups cannot be deleted; the
                    // groups must go first.
                    table.ForeignKey(
                        name: "FK_SpocGroups_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SpocGroupId is not nullable, so every terminal server row must point at an existing
            // spoc group as well as at a session.
            migrationBuilder.CreateTable(
                name: "TerminalServers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Host = table.Column<string>(type: "TEXT", nullable: true),
                    IsMigrationTarget = table.Column<bool>(type: "INTEGER", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SpocGroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    SpocGuid = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TerminalServers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TerminalServers_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict here means a spoc group cannot be removed while any terminal server
                    // still points at it.
                    table.ForeignKey(
                        name: "FK_TerminalServers_SpocGroups_SpocGroupId",
                        column: x => x.SpocGroupId,
                        principalTable: "SpocGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SourceTerminalServerId is required and TargetTerminalServerId is nullable, so a row
            // can exist before any target is chosen. ScheduledAt, ScheduledAtTimeZoneOffset and
            // RepeatEach are all nullable, and a TimeSpan is kept as TEXT.
            migrationBuilder.CreateTable(
                name: "DeviceMigrations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceGuid = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceNetworkAddress = table.Column<string>(type: "TEXT", nullable: true),
                    MigrationResult = table.Column<int>(type: "INTEGER", nullable: false),
                    MigrationResultMessage = table.Column<string>(type: "TEXT", nullable: true),
                    RepeatEach = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    ScheduledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ScheduledAtTimeZoneOffset = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceTerminalServerId = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetTerminalServerId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceMigrations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DeviceMigrations_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DeviceMigrations_TerminalServers_SourceTerminalServerId",
                        column: x => x.SourceTerminalServerId,
                        principalTable: "TerminalServers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A null TargetTerminalServerId skips this check. A set one must match an
                    // existing terminal server, and that server cannot be deleted while the row
                    // points at it.
                    table.ForeignKey(
                        name: "FK_DeviceMigrations_TerminalServers_TargetTerminalServerId",
                        column: x => x.TargetTerminalServerId,
                        principalTable: "TerminalServers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each foreign key column gets its own index, so joins on it and the Restrict checks
            // made on deleting the referenced row do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceMigrations_SessionId",
                table: "DeviceMigrations",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceMigrations_SourceTerminalServerId",
                table: "DeviceMigrations",
                column: "SourceTerminalServerId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceMigrations_TargetTerminalServerId",
                table: "DeviceMigrations",
                column: "TargetTerminalServerId");

            migrationBuilder.CreateIndex(
                name: "IX_SpocGroups_SessionId",
                table: "SpocGroups",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_TerminalServers_SessionId",
                table: "TerminalServers",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_TerminalServers_SpocGroupId_Host_IsMigrationTarget_Port",
                table: "TerminalServers",
                columns: new[] { "SpocGroupId", "Host", "IsMigrationTarget", "Port" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three tables without foreign keys could be dropped at any point. Order matters
            // only for the chain from DeviceMigrations through TerminalServers and SpocGroups to
            // Sessions.
            migrationBuilder.DropTable(
                name: "CertificateDetails");

            migrationBuilder.DropTable(
                name: "CertificateGlobalSettings");

            migrationBuilder.DropTable(
                name: "DeviceMigrations");

            migrationBuilder.DropTable(
                name: "OperationProgress");

            migrationBuilder.DropTable(
                name: "TerminalServers");

            migrationBuilder.DropTable(
                name: "SpocGroups");

            migrationBuilder.DropTable(
                name: "Sessions");
        }
    }
}
