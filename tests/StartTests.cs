/*
 * Tests that check the host's caller handling through TenantMetrics and a content delete.
 * TenantMetrics must count tags and history only for the caller's own tenant. A request with no
 * token or an unknown token is answered 401, even for $metadata. Each part of a $batch request is
 * answered as the caller who sent the batch. The tests read tenants.json through one shared host.
 */
namespace ElleLix.Historian.ODataV2.Tests
{
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// The start, the host and the first controller: TenantMetrics.
    /// </summary>
    public class StartTests : IClassFixture<StartTests.Fixture>
    {
        private readonly TestHost host;

        public StartTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task TenantMetricsCountsOnlyTheCallersTenant()
        {
            var contoso = await this.host.GetJsonAsync("contoso", "TenantMetrics");
            var fabrikam = await this.host.GetJsonAsync("fabrikam", "TenantMetrics");

            var row = Assert.Single(contoso["value"]);
            Assert.Equal("contoso-id", (string)row["Id"]);
            // The first caller's tenant has two tags with three history entries, and the second
            // has one of each; the counts differ, so a mix-up of tenants would show.
            Assert.Equal(2, (int)row["TagCount"]);
            Assert.Equal(3, (int)row["TagHistoryCount"]);
            row = Assert.Single(fabrikam["value"]);
            Assert.Equal("fabrikam-id", (string)row["Id"]);
            Assert.Equal(1, (int)row["TagCount"]);
            Assert.Equal(1, (int)row["TagHistoryCount"]);
        }

        [Fact]
        public async Task CallersWithoutAKnownTokenGet401()
        {
            // A null caller sends no token, and the request is still refused with 401.
            await this.host.GetJsonAsync(null, "TenantMetrics", HttpStatusCode.Unauthorized);
            // An unknown token is refused even for $metadata.
            await this.host.GetJsonAsync("nobody", "$metadata", HttpStatusCode.Unauthorized);
        }

        [Fact]
        public async Task BatchAnswersEachPartAsItsCaller()
        {
            // Each part is a complete HTTP request with CRLF line ends, as multipart requires, and
            // an absolute address built from the host's API root; the blank lines end its headers
            // and its empty body.
            var part = "--b\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\nGET " + this.host.ApiAddress + "TenantMetrics HTTP/1.1\r\nAccept: application/json\r\n\r\n\r\n";
            // The closing boundary "--b--" ends the body; the same part is sent twice.
            var body = new StringContent(part + part + "--b--\r\n", Encoding.ASCII);
            body.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/mixed; boundary=b");
            using (var client = this.host.Client("fabrikam"))
            using (var response = await client.PostAsync("$batch", body))
            {
                var text = await response.Content.ReadAsStringAsync();
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // Splitting on '\n' leaves a '\r' on each line, which does not change StartsWith,
                // so two status lines with 200 are counted.
                Assert.Equal(2, text.Split('\n').Count(l => l.StartsWith("HTTP/1.1 200")));
                // Both answers carry the id of the second caller's tenant, the caller who sent the
                // batch.
                Assert.Equal(2, text.Split('\n').Count(l => l.Contains("\"Id\":\"fabrikam-id\"")));
            }
        }

        [Fact]
        public async Task AnAdministratorRoleAfterAnotherCountsAsAdministrator()
        {
            // The delete is made as the caller "lead" and must come back with the success text.
            Assert.Equal("Deleted content successfully", await this.host.SendAsync("lead", HttpMethod.Delete, "Contents('c1')"));
        }

        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(new TestHost("tenants.json"))
            {
            }
        }
    }
}
