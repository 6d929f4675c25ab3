/*
 * Opens the service's SQLite file directly to check the applied migrations and tables. It then
 * checks that the version endpoint answers only a client that sends the expected User-Agent.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class StartTests
    {
        private readonly ServiceFixture service;

        public StartTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task StartCreatesDatabaseAndAnswersOnlyTheExpectedUserAgent()
        {
            using (var connection = new SqliteConnection($"Data Source={Path.Combine(service.DataFolder, "data.db")}"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // All three EF migrations must be recorded, joined with spaces in a single string.
                command.CommandText = "SELECT group_concat(MigrationId, ' ') FROM __EFMigrationsHistory";
                Assert.Equal("20180115000000_InitialCreate 20180117133055_TerminalServerCertificateError " +
                    "20180124134231_certificateThumbrintToTerminalServer", command.ExecuteScalar());
                command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Sessions', " +
                    "'SpocGroups', 'TerminalServers', 'DeviceMigrations', 'OperationProgress', 'CertificateGlobalSettings', 'CertificateDetails')";
                // The seven tables must all exist; count returns a long, hence 7L.
                Assert.Equal(7L, command.ExecuteScalar());
                // The result is ignored. SQLite throws if either column is missing, and that is
                // what this checks.
                command.CommandText = "SELECT count(CertificateError) + count(Thumbprint) FROM TerminalServers";
                command.ExecuteScalar();
            }

            var (status, version) = await service.SendAsync(HttpMethod.Get, "api/session/version");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("1.0.0", (string)version);

            // HttpClient sends no User-Agent by default, so this request must get 401.
            using var anonymous = new HttpClient { BaseAddress = service.Client.BaseAddress };
            var response = await anonymous.GetAsync("api/session/version");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }
    }
}
