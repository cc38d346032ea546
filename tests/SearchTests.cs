/*
 * Tests that check TagSearch, TagSuggest and a suggestion's Search and Tags navigations, first on
 * a small search data file and then on a built tenant large enough to need paging. The first class
 * looks at which tags a search finds and in what ranking order, how TagSuggest counts field values
 * and builds its navigation links, and how those links find the matching tags. The second class
 * builds 505 tags in memory and follows next links to check the page sizes, 101 for searches and
 * 500 for extended properties. A $top of 0 is refused with the same 400 message by every set here.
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
    /// TagSearch, TagSuggest and a suggestion's Search and Tags, on tests/data/search.json.
    /// </summary>
    public class SearchTests : IClassFixture<SearchTests.Fixture>
    {
        private readonly TestHost host;

        public SearchTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task TagSearchLooksInTheFieldsOfItsTypeBestFirst()
        {
            // Type TAG matches in several fields, so the pump tag is found too through a field
            // other than its name, and it comes last.
            var tag = await this.host.GetJsonAsync("contoso", "TagSearch?q=boiler&type=TAG");
            Assert.Equal(new[] { "Plant1.Boiler.Pressure", "Plant1.Boiler.Temperature", "Plant1.Pump.Running" }, TestHost.Fqns(tag));
            // Rows come best first, so the first row's SearchRanking must be above the last row's.
            Assert.True((double)tag["value"][0]["SearchRanking"] > (double)tag["value"][2]["SearchRanking"]);
            Assert.Equal("North", (string)tag["value"][0]["Area"]);
            // The $filter is applied on top of the search, narrowing the boiler matches to the
            // single North tag in degC.
            Assert.Equal(new[] { "Plant1.Boiler.Temperature" }, TestHost.Fqns(await this.host.GetJsonAsync("contoso", "TagSearch?q=boiler&type=TAG&$filter=Area eq 'North' and EngUnit eq 'degC'")));
            // TAGFQN searches the name only, and the upper-case term still matches, so the match
            // ignores case.
            Assert.Equal(new[] { "Plant2.Tank.Level" }, TestHost.Fqns(await this.host.GetJsonAsync("contoso", "TagSearch?q=PLANT2&type=TAGFQN")));
            // TAGEUDESC looks in fields where "boiler" never appears, so the result is an empty
            // list, not an error.
            Assert.Empty(TestHost.Fqns(await this.host.GetJsonAsync("contoso", "TagSearch?q=boiler&type=TAGEUDESC")));
            // A $top of 0 is refused, not answered with an empty page.
            await this.AssertRefusedAsync("TagSearch?q=boiler&type=TAG&$top=0");
        }

        [Fact]
        public async Task TagSuggestCountsTheValuesOfTheMatchesWithTheirLinks()
        {
            var all = (await this.host.GetJsonAsync("contoso", "TagSuggest?q=boiler"))["value"];
            var source = all.Single(s => (string)s["FieldName"] == "Source");
            // Three tags matched "boiler", and all three share the Source value Plant1, so its
            // Count is 3.
            Assert.Equal(new object[] { "Plant1", 3.0, "Tag" }, new object[] { (string)source["Value"], (double)source["Count"], (string)source["Type"] });
            Assert.Equal(2.0, (double)all.Single(s => (string)s["FieldName"] == "Area" && (string)s["Value"] == "North")["Count"]);
            // The Type row sums up the whole search, one row with the count of all three matches.
            Assert.Equal(3.0, (double)all.Single(s => (string)s["FieldName"] == "Type")["Count"]);
            var link = (string)source["Search@odata.navigationLink"];
            // The Search link sorts by ranking, takes $top equal to the suggestion's Count and
            // carries the query and type on, so following it gives exactly the counted tags.
            Assert.EndsWith("TagSuggest(FieldName='Source',Value='Plant1')/Search?$orderby=SearchRanking%20desc&$top=3&q=boiler&Type=Tag", link);
            Assert.EndsWith("/Tags?$top=3&q=boiler", (string)source["Tags@odata.navigationLink"]);

            using (var client = this.host.Client("contoso"))
            {
                // With this header set to false the summary Type row is left out; the header sits
                // on this client only, so the shared host's other clients are not changed.
                client.DefaultRequestHeaders.Add("X-Include-SearchSummary", "false");
                var noSummary = JToken.Parse(await client.GetStringAsync("TagSuggest?q=boiler"));
                Assert.DoesNotContain(noSummary["value"], s => (string)s["FieldName"] == "Type");
            }

            var area = (await this.host.GetJsonAsync("contoso", "TagSuggest?q=north&searchFields=Area"))["value"];
            // searchFields limits the suggestions to the Area field, so only North with its two
            // tags is left.
            Assert.Equal("Area:North:2", string.Join(",", area.Select(s => s["FieldName"] + ":" + s["Value"] + ":" + s["Count"])));
            await this.AssertRefusedAsync("TagSuggest?q=boiler&$top=0");
        }

        [Fact]
        public async Task ASuggestionsSearchAndTagsAreTheDocumentsHoldingItsValue()
        {
            // The key picks the Area value North, and the search then keeps only the boiler tags
            // in that area, best ranking first.
            var search = await this.host.GetJsonAsync("contoso", "TagSuggest(FieldName='Area',Value='North')/Search?$orderby=SearchRanking desc&q=boiler&Type=Tag");
            Assert.Equal(new[] { "Plant1.Boiler.Pressure", "Plant1.Boiler.Temperature" }, TestHost.Fqns(search));
            var tags = await this.host.GetJsonAsync("contoso", "TagSuggest(FieldName='Area',Value='South')/Tags?q=boiler");
            // The only boiler tag in the South area is the feed pump, which Tags returns with its
            // description.
            Assert.Equal("Feed pump of the boiler", (string)Assert.Single(tags["value"])["Description"]);
            // The key can also name a single tag by its FQN, and $select then trims the row to FQN
            // and EngUnit.
            var byFqn = await this.host.GetJsonAsync("contoso", "TagSuggest(FieldName='FQN',Value='Plant2.Tank.Level')/Tags?$select=FQN,EngUnit");
            Assert.Equal("m", (string)Assert.Single(byFqn["value"])["EngUnit"]);
            await this.AssertRefusedAsync("TagSuggest(FieldName='Area',Value='North')/Tags?$top=0");
        }

        private async Task AssertRefusedAsync(string path)
        {
            // The message names Top as the refused parameter, so this shared check fits each set
            // that takes $top.
            Assert.Equal("Limit must have a non-negative value: Parameter 'Top'", await this.host.SendAsync("contoso", HttpMethod.Get, path, null, HttpStatusCode.BadRequest));
        }

        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(new TestHost("search.json"))
            {
            }
        }
    }

    /// <summary>
    /// Next pages of TagSearch, a suggestion's Search and Tags, and TagExtendedProperties, on a
    /// tenant with more than a page.
    /// </summary>
    public class SearchPagingTests : IClassFixture<SearchPagingTests.Fixture>
    {
        /// <summary>
        /// This host is built by the fixture below, not read from a data file.
        /// </summary>
        private readonly TestHost host;

        public SearchPagingTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task SearchSuggestionsAndExtendedPropertiesPageByTheirTokens()
        {
            var first = await this.host.GetJsonAsync("x", "TagSearch?q=pump&type=TAGDESC&$select=FQN");
            // 505 tags match "pump", and a search page holds 101 of them: T000 to T100.
            Assert.Equal(101, first["value"].Count());
            // Only the query part of the next link is kept and put after the set name, so the
            // request goes through the test client's own base address.
            var second = await this.host.GetJsonAsync("x", "TagSearch" + new Uri((string)first["@odata.nextLink"]).Query);
            // Names are zero-padded, so the second page starts right after the first one, at T101.
            Assert.Equal("T101", (string)second["value"][0]["FQN"]);

            // A suggestion's Search and Tags page by 101 as TagSuggest does.
            foreach (var navigation in new[] { "Search?q=pump&Type=TAGDESC&$select=FQN", "Tags?q=pump&$select=FQN" })
            {
                var page = await this.host.GetJsonAsync("x", "TagSuggest(FieldName='Area',Value='A')/" + navigation);
                Assert.Equal(101, page["value"].Count());
                // Here the next link is used as it stands, without cutting it down to its query.
                var next = await this.host.GetJsonAsync("x", (string)page["@odata.nextLink"]);
                Assert.Equal("T101", (string)next["value"][0]["FQN"]);
            }

            var properties = await this.host.GetJsonAsync("x", "TagExtendedProperties");
            // Extended properties page by 500, so the first page holds T000 to T499.
            Assert.Equal(500, properties["value"].Count());
            var rest = await this.host.GetJsonAsync("x", "TagExtendedProperties" + new Uri((string)properties["@odata.nextLink"]).Query);
            // The second page holds the last five tags, 505 − 500, and carries no next link.
            Assert.Equal(new[] { "T500", "T501", "T502", "T503", "T504" }, TestHost.Fqns(rest));
            Assert.Null(rest["@odata.nextLink"]);
        }

        /// <summary>
        /// A tenant of 505 tags described "pump", each with one extended property, in a file of
        /// its own.
        /// </summary>
        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(Start())
            {
            }

            private static TestHost Start()
            {
                // Three-digit names make the text order of the tags match their number order,
                // which the page-boundary checks rely on.
                var tags = Enumerable.Range(0, 505).Select(i => new { FQN = "T" + i.ToString("000"), Description = "pump", ExtendedProperties = new { Area = "A" } });
                // The caller token, user name and tenant id are all "x", so the tests reach this
                // tenant as caller "x".
                var tenant = new { Tenant = new { TenantId = "x" }, Users = new[] { new { Token = "x", Name = "x" } }, Tags = tags };
                // The anonymous objects become the same JSON shape as a data file, with one tenant
                // under Tenants.
                return TestHost.FromData(JObject.FromObject(new { Tenants = new[] { tenant } }));
            }
        }
    }
}
