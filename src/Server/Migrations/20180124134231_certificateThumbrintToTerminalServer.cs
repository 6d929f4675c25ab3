/*
 * Adds a nullable text Thumbprint column to TerminalServers on upgrade and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Server.Migrations
{
    public partial class certificateThumbrintToTerminalServer : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With no default value, rows that existed before the upgrade hold null until a
            // thumbprint is written.
            migrationBuilder.AddColumn<string>(
                name: "Thumbprint",
                table: "TerminalServers",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Thumbprint",
                table: "TerminalServers");
        }
    }
}
