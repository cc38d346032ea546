/*
 * Checks the DataSources endpoints against datasources.json: listing with OData options, reading
 * by name, registering with secret tokens, updating, deleting, validation of the request body and
 * refusal for tenants that aren't usable. Each test calls as a tenant token, and the tenant
 * decides which sources are visible. Registering and updating take extra header names that control
 * reuse and token renewal. The fixture host is shared, so the sources created, changed or deleted
 * here (Line3, Many, Pump, Tank) stay changed for the other tests. Most error checks match only a
 * fragment of the reply text.
 */
namespace ElleLix.Historian.ODataV2.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// DataSources: list, read, register, update and delete, their validator and tenant checks.
    /// </summary>
    public class DataSourcesTests : IClassFixture<DataSourcesTests.Fixture>
    {
        private readonly TestHost host;

        public DataSourcesTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task ListShowsDeletedSourcesButNotMes()
        {
            // The list keeps "Retired" but never shows the reserved "$MES" source.
            var all = await this.host.GetJsonAsync("contoso", "DataSources?$select=DataSourceName");
            var names = all["value"].Select(v => (string)v["DataSourceName"]).ToList();
            Assert.Contains("Retired", names);
            Assert.DoesNotContain("$MES", names);

            // $top=1 with no filter gives Line1, so the tests depend on Line1 coming first.
            var first = await this.host.GetJsonAsync("contoso", "DataSources?$top=1");
            Assert.Equal("Line1", (string)Assert.Single(first["value"])["DataSourceName"]);
            // The Disabled filter is applied before $top, so the single result is Line2.
            var disabled = await this.host.GetJsonAsync("contoso", "DataSources?$filter=Disabled eq true&$top=1");
            Assert.Equal("Line2", (string)Assert.Single(disabled["value"])["DataSourceName"]);
            // A filter on a property that doesn't exist, "Nme", is refused with 400 rather than
            // matching nothing.
            await this.host.GetJsonAsync("contoso", "DataSources?$filter=Nme eq 'x'", HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task GetByNameFindsOnlyTheCallersSources()
        {
            var line1 = await this.host.GetJsonAsync("contoso", "DataSources('Line1')");
            // Reading by name returns the stored id, the endpoint and the extended properties in
            // full.
            Assert.Equal("6c1d1b1e-0000-4000-8000-000000000001", (string)line1["DataSourceId"]);
            Assert.Equal("http://storage.contoso.example/", (string)line1["EndPoint"]);
            Assert.Equal("North", (string)line1["DataSourceExtendedProperties"][0]["PropertyValue"]);
            // Mixer is a source name used under another tenant token further down, and here it
            // gives 404 just like a name that doesn't exist.
            await this.host.GetJsonAsync("contoso", "DataSources('Mixer')", HttpStatusCode.NotFound);
            await this.host.GetJsonAsync("contoso", "DataSources('Nope')", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task PostRegistersReusesAndRenewsTheKey()
        {
            var body = "{\"DataSourceName\":\"Line3\",\"DefaultTagExtendedProperties\":[{\"PropertyName\":\"Area\",\"PropertyValue\":\"North\",\"Type\":\"String\"}]}";
            // Registering answers 201 with a new non-empty Guid, the tenant's endpoint and a
            // secret Token.
            var created = JObject.Parse(await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", body, HttpStatusCode.Created));
            Assert.NotEqual(Guid.Empty, (Guid)created["DataSourceId"]);
            Assert.Equal("http://storage.contoso.example/", (string)created["EndPoint"]);
            Assert.False(string.IsNullOrEmpty((string)created["Token"]));
            Assert.Equal("Area", (string)created["DefaultTagExtendedProperties"][0]["PropertyName"]);

            // The same body again, without headers, gives 409 because the name is taken.
            await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", body, HttpStatusCode.Conflict);
            // With X-Reuse-DataSource the existing source is returned as 201 with the same id and
            // the same token.
            var reused = JObject.Parse(await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", body, HttpStatusCode.Created, "X-Reuse-DataSource"));
            Assert.Equal((string)created["DataSourceId"], (string)reused["DataSourceId"]);
            Assert.Equal((string)created["Token"], (string)reused["Token"]);
            // Adding X-Invalidate-PreviousSecretToken keeps the id but issues a different token.
            var renewed = JObject.Parse(await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", body, HttpStatusCode.Created, "X-Reuse-DataSource", "X-Invalidate-PreviousSecretToken"));
            Assert.Equal((string)created["DataSourceId"], (string)renewed["DataSourceId"]);
            Assert.NotEqual((string)created["Token"], (string)renewed["Token"]);

            // The lower-case "$mes" is refused too, and the message names "$MES", so the
            // reserved-name check ignores case.
            var text = await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", "{\"DataSourceName\":\"$mes\"}", HttpStatusCode.BadRequest);
            Assert.Contains("$MES is not a valid input.", text);
            // A second tenant can't register "$MES" either and doesn't see one when it reads by
            // that name.
            await this.host.SendAsync("tailspin", HttpMethod.Post, "DataSources", "{\"DataSourceName\":\"$MES\"}", HttpStatusCode.BadRequest);
            await this.host.GetJsonAsync("tailspin", "DataSources('$MES')", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task PutUpdatesTheSource()
        {
            var body = "{\"DataSourceExtendedProperties\":[{\"PropertyName\":\"Site\",\"PropertyValue\":\"South\",\"Type\":\"String\"}]}";
            // PUT takes the same reuse and renew headers and answers 200 with a non-empty token.
            var updated = JObject.Parse(await this.host.SendAsync("contoso", HttpMethod.Put, "DataSources('Pump')", body, HttpStatusCode.OK, "X-Reuse-DataSource", "X-Invalidate-PreviousSecretToken"));
            Assert.False(string.IsNullOrEmpty((string)updated["Token"]));
            var pump = await this.host.GetJsonAsync("contoso", "DataSources('Pump')");
            // The PUT body's DataSourceExtendedProperties replace the stored ones. The first
            // property now reads South.
            Assert.Equal("South", (string)pump["DataSourceExtendedProperties"][0]["PropertyValue"]);

            // A PUT to a name that doesn't exist gives 406 Not Acceptable, not 404.
            await this.host.SendAsync("contoso", HttpMethod.Put, "DataSources('Nope')", "{}", HttpStatusCode.NotAcceptable);
            await this.host.SendAsync("contoso", HttpMethod.Put, "DataSources('$MES')", "{}", HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task DeleteMarksTheSourceDeleted()
        {
            // The first delete answers 200. The second gives 404, as the source counts as deleted.
            await this.host.SendAsync("contoso", HttpMethod.Delete, "DataSources('Tank')", null, HttpStatusCode.OK);
            await this.host.SendAsync("contoso", HttpMethod.Delete, "DataSources('Tank')", null, HttpStatusCode.NotFound);
            // A source that has been deleted is still listed, once, by the list query.
            var all = await this.host.GetJsonAsync("contoso", "DataSources?$filter=DataSourceName eq 'Tank'");
            Assert.Single(all["value"]);
        }

        [Theory]
        [InlineData("", "The DataSourcePostParameter is invalid or null.")]
        [InlineData("{\"Disabled\":true}", "The DataSourceName is not specified.")]
        [InlineData("{\"DataSourceName\":\"A\",\"DataSourceExtendedProperties\":[{\"PropertyName\":\"1a\",\"PropertyValue\":\"x\",\"Type\":\"String\"}]}", "The PropertyName is invalid.")]
        [InlineData("{\"DataSourceName\":\"A\",\"DataSourceExtendedProperties\":[{\"PropertyName\":\"a\",\"PropertyValue\":\"x\",\"Type\":\"Text\"}]}", "Invalid Property Type.")]
        [InlineData("{\"DataSourceName\":\"A\",\"DataSourceExtendedProperties\":[{\"PropertyName\":\"a\",\"PropertyValue\":\" x\",\"Type\":\"String\"}]}", "leading or trailing whitespace")]
        [InlineData("{\"DataSourceName\":\"A\",\"DefaultTagExtendedProperties\":[{\"PropertyName\":\"a\",\"PropertyValue\":\"x\",\"Type\":\"Double\"}]}", "not a double")]
        [InlineData("{\"DataSourceName\":\"A\",\"DefaultTagExtendedProperties\":[{\"PropertyName\":\"Location\",\"PropertyValue\":\"a/ /b\",\"Type\":\"String\"}]}", "SecurityScope/location")]
        [InlineData("{\"DataSourceName\":\"A\",\"DefaultTagExtendedProperties\":[{\"PropertyName\":\"a\",\"PropertyValue\":\"x\",\"Type\":\"String\"},{\"PropertyName\":\"a\",\"PropertyValue\":\"y\",\"Type\":\"String\"}]}", "Duplicate property name(s): a")]
        public async Task PostRefusesAnInvalidBody(string body, string error)
        {
            // Assert.Contains matches only the fragment in each row. The rows cover: an empty
            // body; a missing name; a property name starting with a digit; an unknown Type; a
            // value with edge whitespace; a Double that doesn't parse; a Location with a blank
            // path segment; and a name given twice.
            var text = await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", body, HttpStatusCode.BadRequest);
            Assert.Contains(error, text);
        }

        [Fact]
        public async Task ValidatorLimitsDefaultPropertiesAndChecksPuts()
        {
            // Builds 51 properties, p0 to p50, one over the limit of 50.
            var properties = string.Join(",", Enumerable.Range(0, 51).Select(i => "{\"PropertyName\":\"p" + i + "\",\"PropertyValue\":\"x\",\"Type\":\"String\"}"));
            var text = await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", "{\"DataSourceName\":\"A\",\"DefaultTagExtendedProperties\":[" + properties + "]}", HttpStatusCode.BadRequest);
            Assert.Contains("Can't add more than 50 properties", text);
            // The same 51 properties pass as DataSourceExtendedProperties, so the limit of 50
            // holds only for DefaultTagExtendedProperties.
            await this.host.SendAsync("contoso", HttpMethod.Post, "DataSources", "{\"DataSourceName\":\"Many\",\"DataSourceExtendedProperties\":[" + properties + "]}", HttpStatusCode.Created);

            // PUT bodies go through the validator too. An Alias value with square brackets is
            // refused.
            text = await this.host.SendAsync("contoso", HttpMethod.Put, "DataSources('Line2')", "{\"DataSourceExtendedProperties\":[{\"PropertyName\":\"Alias\",\"PropertyValue\":\"[x]\",\"Type\":\"String\"}]}", HttpStatusCode.BadRequest);
            Assert.Contains("Alias can't have '[' and ']' characters", text);
        }

        [Fact]
        public async Task DisabledOrUnfinishedTenantsAreRefused()
        {
            // For the disabled tenant, listing gives an empty array with success, while every call
            // on one source gives 400.
            var list = await this.host.GetJsonAsync("fabrikam", "DataSources");
            Assert.Empty(list["value"]);
            await this.host.GetJsonAsync("fabrikam", "DataSources('Mixer')", HttpStatusCode.BadRequest);
            await this.host.SendAsync("fabrikam", HttpMethod.Post, "DataSources", "{\"DataSourceName\":\"B\"}", HttpStatusCode.BadRequest);
            await this.host.SendAsync("fabrikam", HttpMethod.Put, "DataSources('Mixer')", "{}", HttpStatusCode.BadRequest);
            var text = await this.host.SendAsync("fabrikam", HttpMethod.Delete, "DataSources('Mixer')", null, HttpStatusCode.BadRequest);
            // Only the delete reply is compared in full, "Tenant is disabled".
            Assert.Equal("Tenant is disabled", text);

            // This tenant is refused for a missing group. The message fragment holds the group ID
            // as the service reports it.
            text = await this.host.SendAsync("northwind", HttpMethod.Post, "DataSources", "{\"DataSourceName\":\"B\"}", HttpStatusCode.BadRequest);
            Assert.Contains("invalid group ID of -1", text);
        }

        public sealed class Fixture : HostFixture
        {
            /// <summary>
            /// The host is built straight from the named data file, with no changes in memory.
            /// </summary>
            public Fixture() : base(new TestHost("datasources.json"))
            {
            }
        }
    }
}
