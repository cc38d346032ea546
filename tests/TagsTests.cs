/*
 * Drives Tags, TagGroups, TagProperties and TagPropertyValues through a test host loaded from
 * tags.json, checking filters, paging, expansions, summaries and the POST forms for query, delete
 * and property edits. Most requests go to the main tenant through the Get and Post helpers; a
 * second tenant only shows that tenants are kept apart. All tests share one host through the class
 * fixture, so tests that delete tags or set properties change the data the other tests read, and
 * some assertions leave those changes out. TagsPagingTests builds its own tenant of 505 tags in
 * memory to reach past the 500-row page size.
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
    /// Tags, TagGroups, TagProperties and TagPropertyValues, on tests/data/tags.json.
    /// </summary>
    public class TagsTests : IClassFixture<TagsTests.Fixture>
    {
        /// <summary>
        /// A filter covering one UTC day, shared by the summary tests; both bounds are on the
        /// interval start and end.
        /// </summary>
        private const string Day27 = "$filter=StartDateTime ge 2026-03-27T00:00:00Z and EndDateTime le 2026-03-28T00:00:00Z";
        private readonly TestHost host;

        public TagsTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task TagsAreFilteredPagedCountedAndSelectedPerTenant()
        {
            // Skip and top cut the page, but $count reports all three Plant1 tags. $select keeps
            // Area in the result.
            var page = await this.Get("Tags?$filter=Source eq 'Plant1'&$top=2&$skip=1&$count=true&$select=FQN,Area");
            Assert.Equal(3, (int)page["@odata.count"]);
            Assert.Equal(new[] { "Plant1.Boiler.Temperature", "Plant1.Pump.Running" }, TestHost.Fqns(page));
            Assert.Equal("South", (string)page["value"][1]["Area"]);
            // The second tenant's listing holds only its own tag, so no tags from the main tenant
            // leak into it.
            Assert.Equal(new[] { "B.Level" }, TestHost.Fqns(await this.host.GetJsonAsync("fabrikam", "Tags")));
            using (var client = this.host.Client("contoso"))
            {
                // A zero page size is refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("Tags?$top=0")).StatusCode);
            }
        }

        /// <summary>
        /// Each row is an OData filter and the FQNs it must return, in order. The third row shows
        /// that and binds tighter than or. Another row shows that the extended property location
        /// can be filtered like a built-in one. "FQN gt 'Plant2'" compares strings, so every Plant3
        /// tag also matches.
        /// </summary>
        [Theory]
        [InlineData("Area eq 'North'", "Plant1.Boiler.Pressure,Plant1.Boiler.Temperature")]
        [InlineData("EngUnitMax gt 10 and EngUnitMax lt 100", "Plant1.Boiler.Pressure")]
        [InlineData("EngUnitMax lt 10 and Source eq 'Plant2' or Area eq 'South'", "Plant1.Pump.Running,Plant2.Tank.Level")]
        [InlineData("contains(Description,'pump')", "Plant1.Pump.Running")]
        [InlineData("startswith(TagName,'Boiler') and endswith(FQN,'Pressure')", "Plant1.Boiler.Pressure")]
        [InlineData("Description eq null", "Plant2.Tank.Level")]
        [InlineData("Description eq 'Boiler''s pressure'", "Plant1.Boiler.Pressure")]
        [InlineData("InterpolationType eq 'Stairstep'", "Plant1.Pump.Running")]
        [InlineData("tolower(Source) eq 'plant2'", "Plant2.Tank.Level")]
        [InlineData("location eq '/site/tanks'", "Plant2.Tank.Level")]
        [InlineData("Critical eq true", "Plant1.Pump.Running")]
        [InlineData("Area eq 'West' or (Source eq 'Plant1' and EngUnit eq 'bar')", "Plant1.Boiler.Pressure,Plant2.Tank.Level")]
        [InlineData("Area eq 'West' and (EngUnit eq 'm' or Source eq 'Plant1')", "Plant2.Tank.Level")]
        [InlineData("FQN gt 'Plant2'", "Plant2.Tank.Level,Plant3.Spare.A,Plant3.Spare.B")]
        [InlineData("contains(Description,'pump') eq true", "Plant1.Pump.Running")]
        public async Task TheStoreAnswersTheWhereClauseOfAFilter(string filter, string expected)
        {
            // A page as long as the answer: a tag the store let through wrongly would take a place
            // in it and then be dropped by the in-memory filter.
            var fqns = expected.Split(',');
            // The filter is escaped because it holds spaces and quotes; $top equals the number of
            // expected FQNs.
            Assert.Equal(fqns, TestHost.Fqns(await this.Get("Tags?$select=FQN&$top=" + fqns.Length + "&$filter=" + Uri.EscapeDataString(filter))));
        }

        [Fact]
        public async Task OneTagComesWithItsExpansionsAndPropertiesOr404()
        {
            // Even a read by key comes back as a value array, so the tag is taken from its first
            // element.
            var tag = (await this.Get("Tags('Plant1.Boiler.Temperature')?$expand=Raw,Daily")).SelectToken("value[0]");
            Assert.Equal("Analog", (string)tag["TagType"]);
            Assert.Equal("North", (string)tag["Area"]);
            Assert.IsType<JArray>(tag["Raw"]);
            Assert.IsType<JArray>(tag["Daily"]);
            // Four tags match the two sources, and the expansion does not change how many tags are
            // returned.
            Assert.Equal(4, (await this.Get("Tags?$expand=Daily&$filter=Source eq 'Plant1' or Source eq 'Plant2'"))["value"].Count());
            Assert.Equal(3, (await this.Get("Tags?$expand=Hourly,Minutely&$filter=Source eq 'Plant1'"))["value"].Count());
            // StartDateTime and EndDateTime passed as plain query parameters bound the expanded
            // Raw values. The skipped-and-topped page holds one tag with five samples in that
            // window.
            var paged = await this.Get("Tags?$filter=Source eq 'Plant1'&$skip=1&$top=1&$expand=Raw&StartDateTime=2026-03-27T00:00:00Z&EndDateTime=2026-03-28T00:00:00Z");
            Assert.Equal(5, paged["value"].Single()["Raw"].Count());
            // An unknown key is 404 rather than an empty value list.
            await this.host.GetJsonAsync("contoso", "Tags('Nope')", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ATagsPropertiesAreReadOneByOne()
        {
            // A single-property path wraps its result in a value member.
            Assert.Equal("Boiler water temperature", (string)(await this.Get("Tags('Plant1.Boiler.Temperature')/Description"))["value"]);
            Assert.Equal(150.0, (double)(await this.Get("Tags('Plant1.Boiler.Temperature')/EngUnitMax"))["value"]);
            Assert.Equal("Stopped", (string)(await this.Get("Tags('Plant1.Pump.Running')/MessageOff"))["value"]);
            await this.host.GetJsonAsync("contoso", "Tags('Nope')/TagType", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task RawValuesOfATagHonourTopAndSkip()
        {
            // With top 2 and skip 1, the answer is the second and third samples of the day, 22 and
            // 26.
            var raw = await this.Get("Tags('Plant1.Boiler.Temperature')/Raw?$filter=DateTime ge 2026-03-27T00:00:00Z and DateTime le 2026-03-28T00:00:00Z&$top=2&$skip=1");
            Assert.Equal(new[] { 22.0, 26 }, raw["value"].Select(v => (double)v["Value"]));
            // Without top or skip the same inclusive window returns all five samples.
            Assert.Equal(5, (await this.Get("Tags('Plant1.Boiler.Temperature')/Raw?$filter=DateTime ge 2026-03-27T00:00:00Z and DateTime le 2026-03-28T00:00:00Z"))["value"].Count());
        }

        /// <summary>
        /// Each row is a value path whose filter gets "or FQN eq 'Plant1.Pump.Running'" appended.
        /// That would widen a plain tag query, but here every row returned must still belong to the
        /// tag in the path.
        /// </summary>
        [Theory]
        [InlineData("Raw?$filter=DateTime ge 2026-03-27T00:00:00Z and DateTime le 2026-03-28T00:00:00Z")]
        [InlineData("Daily?" + Day27)]
        [InlineData("Hourly?" + Day27)]
        [InlineData("Minutely?$filter=StartDateTime ge 2026-03-27T06:00:00Z and EndDateTime le 2026-03-27T06:05:00Z")]
        public async Task AnOrInTheFilterKeepsToTheTagsOwnValues(string values)
        {
            var answer = await this.Get("Tags('Plant1.Boiler.Temperature')/" + values + " or FQN eq 'Plant1.Pump.Running'");
            // Distinct is needed because every value row carries the tag's FQN.
            Assert.Equal(new[] { "Plant1.Boiler.Temperature" }, TestHost.Fqns(answer).Distinct());
        }

        [Fact]
        public async Task SummariesAreComputedFromTheSamplesPerInterval()
        {
            // A two-day window gives one summary per day. On the first day the samples give an
            // average and integral of 23, a count of 4 and 100 percent good.
            var daily = (await this.Get("Tags('Plant1.Boiler.Temperature')/Daily?$filter=StartDateTime ge 2026-03-27T00:00:00Z and EndDateTime le 2026-03-29T00:00:00Z"))["value"];
            Assert.Equal(new[] { 23.0, 23, 4, 100 }, new[] { "Analog.Average", "Analog.Integral", "Analog.Count", "PercentGood" }.Select(p => (double)daily[0].SelectToken(p)));
            // The second day reports OpcQuality 64 and 75 percent good, so a day with some bad
            // samples is summarised rather than skipped.
            Assert.Equal(new[] { 64.0, 75 }, new[] { "OpcQuality", "PercentGood" }.Select(p => (double)daily[1].SelectToken(p)));

            var pump = (await this.Get("Tags('Plant1.Pump.Running')/Daily?" + Day27))["value"][0];
            // For a discrete tag, the Split entry and the Contained entry for Stopped are two
            // figures for the same state and day. Split's total is 43200 with a count of 2,
            // against 28800 for Contained, and both are pinned here.
            Assert.Equal(new[] { 43200.0, 2 }, new[] { "Total", "Count" }.Select(p => (double)pump["Split"].Single(s => (string)s["Text"] == "Stopped")[p]));
            Assert.Equal(28800.0, (double)pump["Contained"].Single(s => (string)s["Text"] == "Stopped")["Total"]);
            // Hourly over one day gives 24 rows, and Minutely over one hour gives 60, one per
            // interval.
            Assert.Equal(24, (await this.Get("Tags('Plant1.Boiler.Temperature')/Hourly?" + Day27))["value"].Count());
            Assert.Equal(60, (await this.Get("Tags('Plant1.Boiler.Temperature')/Minutely?$filter=StartDateTime ge 2026-03-27T06:00:00Z and EndDateTime le 2026-03-27T07:00:00Z"))["value"].Count());
            // A summary filter using ne on StartDateTime is refused with 400, because only range
            // bounds are accepted.
            await this.host.GetJsonAsync("contoso", "Tags('Plant1.Boiler.Temperature')/Daily?$filter=StartDateTime ne 2026-03-27T00:00:00Z", HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task DailySummariesFollowTheLocalDaysAcrossADaylightSavingChange()
        {
            // With TimeZone=Europe/Berlin, days start at local midnight. Before the spring change
            // that is 23:00Z (UTC+1); after it, it is 22:00Z (UTC+2). So the day of the change
            // lasts 23 hours and the next one 24.
            var days = (await this.Get("Tags('Plant1.Boiler.Temperature')/Daily?TimeZone=Europe/Berlin&$filter=StartDateTime ge 2026-03-28T00:00:00Z and EndDateTime le 2026-03-30T23:00:00Z"))["value"];
            Assert.Equal(new[] { "2026-03-28T23:00:00Z", "2026-03-29T22:00:00Z" }, days.Select(d => ((DateTime)d["StartDateTime"]).ToString("s") + "Z"));
            Assert.Equal(new[] { 23.0, 24 }, days.Select(d => ((DateTime)d["EndDateTime"] - (DateTime)d["StartDateTime"]).TotalHours));
        }

        [Fact]
        public async Task TagsAreDeletedByKeyAndByPost()
        {
            using (var client = this.host.Client("contoso"))
            {
                // The first delete answers 200 and the second 404, so deleting is not silently
                // repeated.
                Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("Tags('Plant3.Spare.A')")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("Tags('Plant3.Spare.A')")).StatusCode);
            }

            // A POST delete with one known and one unknown FQN answers 207. It names the unknown
            // one and still deletes the known one, as the empty Plant3 listing that follows shows.
            Assert.Contains("Not found: Nope", await this.Post("{\"Delete\":{\"FQN\":[\"Plant3.Spare.B\",\"Nope\"]}}", (HttpStatusCode)207));
            Assert.Empty(TestHost.Fqns(await this.Get("Tags?$filter=Source eq 'Plant3'")));
        }

        [Fact]
        public async Task TagsAreQueriedByPostByNameIdOrProperties()
        {
            // The duplicate FQN is dropped and results are sorted by FQN. In Select the blank
            // entry is skipped and the other names keep their listed order, FQN then Area.
            var byName = JToken.Parse(await this.Post("{\"Query\":{\"FQN\":[\"Plant2.Tank.Level\",\"Plant1.Boiler.Temperature\",\"Plant2.Tank.Level\"],\"Select\":\"FQN, ,Area\"}}"));
            Assert.Equal(new[] { "Plant1.Boiler.Temperature", "Plant2.Tank.Level" }, TestHost.Fqns(byName));
            Assert.Equal(new[] { "FQN", "Area" }, byName["value"][0].Children<JProperty>().Select(p => p.Name));
            // A tag can also be found by its TagId instead of its FQN.
            Assert.Equal(new[] { "Plant1.Pump.Running" }, TestHost.Fqns(JToken.Parse(await this.Post("{\"Query\":{\"TagId\":[\"t3\"]}}"))));
            // Entries of FilterParameters are ORed, while properties inside one entry are ANDed.
            // Text such as "NORTH" still matches North, and Level compares as the number 2.
            var byProperties = JToken.Parse(await this.Post("{\"Query\":{\"FilterParameters\":[{\"Properties\":{\"Area\":\"NORTH\",\"Level\":2}},{\"Properties\":{\"Critical\":true}}]}}"));
            Assert.Equal(new[] { "Plant1.Boiler.Pressure", "Plant1.Pump.Running" }, TestHost.Fqns(byProperties));
            // A null Description matches a tag without one. The apostrophe in Owner's is handled
            // for both a text and a number value.
            var plain = JToken.Parse(await this.Post("{\"Query\":{\"FilterParameters\":[{\"Properties\":{\"Description\":null}},{\"Properties\":{\"Owner's\":\"x\"}},{\"Properties\":{\"Owner's\":1}}]}}"));
            Assert.Equal(new[] { "Plant2.Tank.Level" }, TestHost.Fqns(plain));
            // AllVersions returns every stored version of the tag, the current EngUnitMax 150
            // first and the older 120 after it.
            var versions = JToken.Parse(await this.Post("{\"Query\":{\"FQN\":[\"Plant1.Boiler.Temperature\"],\"AllVersions\":true}}"));
            Assert.Equal(new[] { 150.0, 120 }, versions["value"].Select(t => (double)t["EngUnitMax"]));
        }

        [Theory]
        [InlineData("nonsense", "The post request body cannot be null.")]
        [InlineData("{}", "Either query, delete or properties must be set for the post method")]
        [InlineData("{\"Query\":{\"FQN\":[],\"TagId\":[]}}", "Either FQN list or FilterParameters should exist in the post query")]
        [InlineData("{\"Query\":{\"FQN\":[LIST]}}", "FQN list cannot exceed 100 in single request")]
        [InlineData("{\"Properties\":[]}", "Properties cannot be empty in the post query")]
        [InlineData("{\"Properties\":[EDITS]}", "Cannot edit more than 100 tags in single request")]
        [InlineData("{\"Delete\":{\"FQN\":[]}}", "FQN list cannot be empty in the post query")]
        [InlineData("{\"Delete\":{\"FQN\":[LIST]}}", "FQN list cannot exceed 100 in single request")]
        public async Task TheValidatorRefusesEmptyAndOversizedPosts(string body, string message)
        {
            // 101 names, one over the limit of 100, used to fill the LIST and EDITS placeholders.
            var names = Enumerable.Range(0, 101).Select(i => "\"T" + i + "\"").ToList();
            // EDITS becomes 101 property edits, one per name, each with the same PropertyName and
            // Text.
            body = body.Replace("LIST", string.Join(",", names)).Replace("EDITS", string.Join(",", names.Select(n => "{\"FQN\":" + n + ",\"PropertyName\":\"P\",\"Text\":\"x\"}")));
            var answer = await this.Post(body, HttpStatusCode.BadRequest);
            // A refused post answers with an array holding exactly one error, and its ErrorMessage
            // is compared whole. An unparsable body counts as a null body.
            Assert.Equal(message, (string)JToken.Parse(answer).Single()["ErrorMessage"]);
        }

        [Fact]
        public async Task ExtendedPropertiesAreSetByPostWithAStatusPerTag()
        {
            // Both edits succeed, one given as text with a Type and one as a bare Value, so the
            // request answers 200 overall. Each item also carries its own _StatusCode.
            var all = await this.Post("{\"Properties\":[{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"Zone\",\"Text\":\"Z9\",\"Type\":\"String\"},{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"Depth\",\"Value\":3.5}]}");
            Assert.Equal(200, (int)JToken.Parse(all).SelectToken("value[0]._StatusCode"));
            // A newly set extended property can be filtered on straight away, like the other tag
            // properties.
            Assert.Equal(new[] { "Plant2.Tank.Level" }, TestHost.Fqns(await this.Get("Tags?$filter=Zone eq 'Z9'")));

            // A mixed result answers 207, with a 200 and a 404 item in request order and a message
            // naming the missing tag.
            var some = JToken.Parse(await this.Post("{\"Properties\":[{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"Zone\",\"Text\":\"Z8\"},{\"FQN\":\"Nope\",\"PropertyName\":\"Zone\",\"Text\":\"Z1\"}]}", (HttpStatusCode)207))["value"];
            Assert.Equal(new[] { 200, 404 }, some.Select(t => (int)t["_StatusCode"]));
            Assert.Equal("Tag Nope not found", (string)some[1]["_ErrorMessage"]);
            // Owner is marked ReadOnly in TagProperties, and an edit to it makes the whole request
            // fail with 400.
            await this.Post("{\"Properties\":[{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"Owner\",\"Text\":\"me\"}]}", HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task TagGroupsAreListedWithTheirGroupsAndTags()
        {
            // Filtering on Type returns the Owner groups, ordered by GroupID.
            Assert.Equal(new[] { "g2", "g3" }, GroupIds(await this.Get("TagGroups?$filter=Type eq 'Owner'")));
            Assert.Equal(new[] { "g3" }, GroupIds(await this.Get("TagGroups('g1')/Groups")));
            Assert.Equal(new[] { "Plant2.Tank.Level" }, TestHost.Fqns(await this.Get("TagGroups('g2')/Tags")));
            await this.host.GetJsonAsync("contoso", "TagGroups('gx')", HttpStatusCode.NotFound);
            // An unknown group is 404 when read directly, but its Tags navigation answers 204 No
            // Content.
            await this.host.GetJsonAsync("contoso", "TagGroups('gx')/Tags", HttpStatusCode.NoContent);

            var expanded = await this.Get("TagGroups?$expand=Tags($select=FQN),Groups");
            Assert.Equal(3, expanded["value"][0]["Tags"].Count());
            // $top limits the groups, but not the tags expanded inside one group, which stay at
            // three.
            Assert.Equal(3, (await this.Get("TagGroups?$top=1&$expand=Tags"))["value"][0]["Tags"].Count());
            Assert.Equal(new[] { "g3" }, expanded["value"][0]["Groups"].Select(g => (string)g["GroupID"]));
            var one = (await this.Get("TagGroups('g1')?$expand=Groups"))["value"][0];
            Assert.Equal(new[] { "g3" }, one["Groups"].Select(g => (string)g["GroupID"]));
        }

        [Fact]
        public async Task TagPropertiesAreTheTenantsExtendedProperties()
        {
            var properties = (await this.Get("TagProperties"))["value"];
            // Zone and Depth are left out because another test in this class may create them on
            // the shared host first. The remaining names are sorted without regard to case, which
            // puts location between Level and Owner.
            Assert.Equal(new[] { "Area", "Critical", "Level", "location", "Owner" }, properties.Select(p => (string)p["Name"]).Where(n => n != "Zone" && n != "Depth"));
            Assert.True((bool)properties.Single(p => (string)p["Name"] == "Owner")["ReadOnly"]);
        }

        [Fact]
        public async Task TagPropertyValuesAreTheDataSourcesWithTheirTags()
        {
            var values = (await this.Get("TagPropertyValues?$expand=Tags"))["value"];
            // The values listed are the Source values, each expanded with its tags.
            Assert.Equal(new[] { "Plant1", "Plant2" }, values.Select(v => (string)v["Value"]));
            Assert.Equal(3, values[0]["Tags"].Count());
            Assert.Equal("Plant2", (string)(await this.Get("TagPropertyValues(Name='Source',Value='Plant2')"))["Value"]);
            // Top and skip on the nested Tags page through that value's tags.
            Assert.Equal(new[] { "Plant1.Boiler.Temperature" }, TestHost.Fqns(await this.Get("TagPropertyValues(Name='Source',Value='Plant1')/Tags?$top=1&$skip=1")));
            // Only Name='Source' is accepted as a key, so Area is refused with 400. A Source value
            // that no tag has answers 204.
            await this.host.GetJsonAsync("contoso", "TagPropertyValues(Name='Area',Value='Plant2')", HttpStatusCode.BadRequest);
            await this.host.GetJsonAsync("contoso", "TagPropertyValues(Name='Source',Value='Nope')", HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Collects the GroupID of each row of a value array, in order.
        /// </summary>
        private static string[] GroupIds(JToken page)
        {
            return page["value"].Select(t => (string)t["GroupID"]).ToArray();
        }

        /// <summary>
        /// Reads as the main tenant and expects 200.
        /// </summary>
        private Task<JToken> Get(string path)
        {
            return this.host.GetJsonAsync("contoso", path);
        }

        /// <summary>
        /// Posts to Tags as the main tenant. The expected status defaults to 200, and the response
        /// body is returned as text.
        /// </summary>
        private Task<string> Post(string body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            return this.host.SendAsync("contoso", HttpMethod.Post, "Tags", body, expected);
        }

        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(new TestHost("tags.json"))
            {
            }
        }
    }

    /// <summary>
    /// Next-page links of Tags and of a tag's raw values, on a tenant with more than a page.
    /// </summary>
    public class TagsPagingTests : IClassFixture<TagsPagingTests.Fixture>
    {
        private readonly TestHost host;

        public TagsPagingTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task AFullPageLinksToTheNextOnTheFunnelHostAndRawPagesByItsToken()
        {
            // Uses the tenant the fixture builds, whose user token is "x".
            using (var client = this.host.Client("x"))
            {
                // The funnel host header replaces the base of the next-page link, which becomes
                // the header's value followed by the service path.
                client.DefaultRequestHeaders.Add("X-WWOFunnelHost", "https://gateway.example/api");
                var first = JToken.Parse(await client.GetStringAsync("Tags?$select=FQN"));
                // 505 tags and a 500-row page, so a next link is only expected on the first page.
                Assert.Equal(500, first["value"].Count());
                var next = (string)first["@odata.nextLink"];
                Assert.StartsWith("https://gateway.example/api/Historian/v2/Tags?", next);
                // Only the link's query string is reused, sent to this host's own Tags path.
                var second = await this.host.GetJsonAsync("x", "Tags" + new Uri(next).Query);
                // The last five tags fill the second page, and no further link follows.
                Assert.Equal(new[] { "T500", "T501", "T502", "T503", "T504" }, TestHost.Fqns(second));
                Assert.Null(second["@odata.nextLink"]);
            }

            var raw = await this.host.GetJsonAsync("x", "Tags('T000')/Raw?$filter=DateTime ge 2026-03-01T00:00:00Z and DateTime le 2026-03-02T00:00:00Z");
            Assert.Equal(500, raw["value"].Count());
            // Raw values page the same way: the next link's query picks up from sample 500.
            var rest = await this.host.GetJsonAsync("x", "Tags('T000')/Raw" + new Uri((string)raw["@odata.nextLink"]).Query);
            Assert.Equal(new[] { 500.0, 501, 502, 503, 504 }, rest["value"].Select(v => (double)v["Value"]));
        }

        /// <summary>
        /// A tenant of 505 tags, the first with 505 samples, in a file of its own.
        /// </summary>
        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(Start())
            {
            }

            private static TestHost Start()
            {
                // 505 samples one minute apart, whose Value equals their index, so values double
                // as positions in the series.
                var samples = Enumerable.Range(0, 505).Select(i => new { DateTime = new DateTime(2026, 3, 1).AddMinutes(i).ToString("s") + "Z", Value = i, OpcQuality = 192 });
                // Zero-padded to three digits so that sorting by FQN matches numeric order, T000
                // to T504.
                var tags = Enumerable.Range(0, 505).Select(i => new { FQN = "T" + i.ToString("000") });
                var tenant = new { Tenant = new { TenantId = "x" }, Users = new[] { new { Token = "x", Name = "x" } }, Tags = tags, Samples = new { T000 = samples } };
                // The anonymous objects give the host the JSON shape it loads: tenants, each with
                // its tenant id, users, tags and samples per tag.
                return TestHost.FromData(JObject.FromObject(new { Tenants = new[] { tenant } }));
            }
        }
    }
}
