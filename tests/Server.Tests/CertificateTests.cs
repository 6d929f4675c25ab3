using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Service")]
    public class CertificateTests
    {
        private readonly ServiceFixture service;

        public CertificateTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Goes through SendAsync rather than the fixture's sign-in, so the test sees the status
        /// and body of refused attempts as well.
        /// </summary>
        private Task<(HttpStatusCode Status, Newtonsoft.Json.Linq.JToken Body)> SignInAsync(string username) =>
            service.SendAsync(HttpMethod.Put, "api/session",
                new { Hostname = "127.0.0.1", Username = username, ServiceFixture.Password, MigrationType = "NotSelected" });

        [Fact]
        public async Task UntrustedCertificateIsRefusedWithItsDetailsUntilAccepted()
        {
            var (status, body) = await SignInAsync("certificate");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal(403, (int)body["Status"]);
            var detail = body["Value"];
            Assert.Equal("CN=SafeQ stand-in", (string)detail["Subject"]);
            Assert.NotEmpty((string)detail["Thumbprint"]);
            Assert.NotEmpty((string)detail["ErrorStrings"][0]);

            (status, _) = await service.SendAsync(HttpMethod.Patch, "api/CertificateManager/certificate",
                new { SessionId = (int)detail["SessionId"], Thumbprint = "00" });
            // A thumbprint that does not match ("00") is refused, and the certificate stays
            // unaccepted, as the next sign-in shows.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            (status, _) = await SignInAsync("certificate");
            Assert.Equal(HttpStatusCode.InternalServerError, status);

            (status, body) = await service.SendAsync(HttpMethod.Patch, "api/CertificateManager/certificate",
                new { SessionId = (int)detail["SessionId"], Thumbprint = (string)detail["Thumbprint"] });
            // Quoting the thumbprint taken from the refusal accepts the certificate, and the same
            // sign-in then returns 200.
            Assert.Equal(HttpStatusCode.OK, status);
            (status, _) = await SignInAsync("certificate");
            Assert.Equal(HttpStatusCode.OK, status);
        }

        [Fact]
        public async Task IgnoringAllErrorsLetsAnUnacceptedCertificateThrough()
        {
            var (_, body) = await SignInAsync("ignoring");
            // The SessionId comes from the refusal body, because no session is handed back while
            // sign-in fails.
            var (status, _) = await service.SendAsync(HttpMethod.Put, "api/CertificateManager/allErrorsIgnored",
                new { SessionId = (int)body["Value"]["SessionId"], Value = true });
            Assert.Equal(HttpStatusCode.OK, status);

            (status, _) = await SignInAsync("ignoring");
            Assert.Equal(HttpStatusCode.OK, status);
        }
    }
}
