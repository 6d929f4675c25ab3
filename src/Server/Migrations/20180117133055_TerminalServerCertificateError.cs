/*
 * Adds a boolean CertificateError column to TerminalServers on upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Server.Migrations
{
    public partial class TerminalServerCertificateError : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null with a default of false, so every row that existed before the
            // upgrade reads false afterwards.
            migrationBuilder.AddColumn<bool>(
                name: "CertificateError",
                table: "TerminalServers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CertificateError",
                table: "TerminalServers");
        }
    }
}
