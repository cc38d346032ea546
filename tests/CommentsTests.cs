/*
 * Drives the Comments and Contents endpoints through one shared test host and checks status codes,
 * exact error texts and which records each caller gets back. Every test sends its requests as a
 * token name ("ann", "bob", "cat" or "key") and reads the JSON or text reply. The Upsert and
 * CreateContent helpers wrap a single item in the bulk request shape and return the stored comment
 * or the new URL, which later requests then target. All tests share the Fixture's host, and
 * several of them add, change or delete records. Tests that read fixed records only assume that
 * the data file's own comments and contents are still as loaded.
 */
namespace ElleLix.Historian.ODataV2.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// Comments and Contents: ann is an administrator, bob and cat users, key an API key.
    /// </summary>
    public class CommentsTests : IClassFixture<CommentsTests.Fixture>
    {
        private const string TempWindow = "Type eq 'ProcessValue' and FQN eq 'P.Temp' and DateTime ge 2026-03-01T00:00:00Z and DateTime le 2026-03-02T00:00:00Z";
        private readonly TestHost host;

        public CommentsTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task QueryGivesTheCallersVisibleComments()
        {
            // Without a SharedMode clause, bob gets only his own comment in the window. The
            // assertion compares the whole id sequence, so any extra visible comment fails it.
            var mine = await this.host.GetJsonAsync("bob", "Comments?$filter=" + TempWindow);
            Assert.Equal(new[] { "c1" }, mine["value"].Select(c => (string)c["Id"]));
            // Adding SharedMode eq 'Public' switches the result to cat's public comment, and
            // $select leaves Text to read.
            var shared = await this.host.GetJsonAsync("bob", "Comments?$filter=" + TempWindow + " and SharedMode eq 'Public'&$select=Text");
            Assert.Equal("Cat's public note", (string)shared["value"].Single()["Text"]);
            // With no $filter at all, the reply is 204 No Content rather than an error.
            await this.host.GetJsonAsync("bob", "Comments", HttpStatusCode.NoContent);
            Assert.Equal("Missing comment type in the query parameter", await this.host.SendAsync("bob", HttpMethod.Get, "Comments?$filter=FQN eq 'P.Temp'", null, HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task CommentsPageByTheirSkipToken()
        {
            // The fixture adds 501 public comments on P.Page, each one second apart from a single
            // start, so all of them fall inside this open-ended range.
            var first = await this.host.GetJsonAsync("bob", "Comments?$filter=Type eq 'ProcessValue' and FQN eq 'P.Page' and DateTime ge 2026-03-05T00:00:00Z and SharedMode eq 'Public'&$select=Text");
            // The first page holds 500 of the 501, so the reply must carry an @odata.nextLink.
            Assert.Equal(500, first["value"].Count());
            var next = (string)first["@odata.nextLink"];
            var second = await this.host.GetJsonAsync("bob", next);
            // The 501st comment is the one with i = 500 in the fixture, and its Text is
            // i.ToString(), which gives "500".
            Assert.Equal("500", (string)second["value"].Single()["Text"]);
            // The same next link, fetched a second time, gives an empty value array rather than
            // the last comment again.
            Assert.Empty((await this.host.GetJsonAsync("bob", next))["value"]);
        }

        [Fact]
        public async Task OneCommentIsReadByItsIdWhereTheCallerSeesIt()
        {
            Assert.Equal("Bob's note", (string)(await this.host.GetJsonAsync("bob", "Comments('c1')"))["Text"]);
            // The same id asked for by cat gives 404 with the id in the message, not 401, so a
            // comment the caller can't see looks the same as one that doesn't exist.
            Assert.Equal("Comment document id: c1 doesn't exist", await this.host.SendAsync("cat", HttpMethod.Get, "Comments('c1')", null, HttpStatusCode.NotFound));
        }

        [Fact]
        public async Task BulkQueryNarrowsToItsSelect()
        {
            // The bulk query takes FQN as an array and the time range as StartDateTime/EndDateTime
            // instead of an OData filter.
            var found = JToken.Parse(await this.host.SendAsync("bob", HttpMethod.Post, "Comments", "{'query':{'Type':'ProcessValue','FQN':['P.Temp'],'StartDateTime':'2026-03-01T00:00:00Z','EndDateTime':'2026-03-02T00:00:00Z','Select':['Text']}}"));
            // JToken equality is deep, so the returned item must hold Text and nothing else.
            // Select removes even the Id.
            Assert.Equal(new JObject { ["Text"] = "Bob's note" }, found["value"].Single());
            Assert.Equal("Type: 'Note' is not supported", await this.host.SendAsync("bob", HttpMethod.Post, "Comments", "{'query':{'Type':'Note','FQN':['P.Temp']}}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task UpsertCreatesAndWithAnIdUpdates()
        {
            // No Id is given, so this upsert creates the comment, and FQN and DateTime are
            // required here (see the theory below).
            var created = await Upsert(this.host, "bob", "{'Text':'first','SharedMode':'Public','FQN':'P.Flow','DateTime':'2026-03-03T08:00:00Z'}");
            Assert.Equal("P.Flow", (string)created["FQN"]);
            var id = (string)created["Id"];
            // With an Id, the item may leave out FQN and DateTime. The stored values are kept, as
            // the next two assertions show.
            var updated = await Upsert(this.host, "bob", "{'Text':'second','SharedMode':'Public','Id':'" + id + "'}");
            Assert.Equal(id, (string)updated["Id"]);
            Assert.Equal((DateTimeOffset)created["DateCreated"], (DateTimeOffset)updated["DateCreated"]);
            Assert.Equal((DateTimeOffset)created["DateTime"], (DateTimeOffset)updated["DateTime"]);
            // cat can read bob's comment because it is Public. This also proves that the update
            // was stored, not just echoed back.
            Assert.Equal("second", (string)(await this.host.GetJsonAsync("cat", "Comments('" + id + "')"))["Text"]);
            // One upsert group with two values. The second value lacks DateTime.
            var bad = "{'upsert':[{'Type':'ProcessValue','Values':[{'Text':'ok','SharedMode':'Public','FQN':'P.Flow','DateTime':'2026-03-03T08:00:00Z'},{'Text':'no time','SharedMode':'Public','FQN':'P.Flow'}]}]}";
            // Both indexes in the message count from 1: group 1, value 2. The request fails as a
            // whole with 400.
            Assert.Equal("Upsert Index: 1 - Comment Index: 2 has invalid value; Property: 'DateTime' is missing", await this.host.SendAsync("bob", HttpMethod.Post, "Comments", bad, HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task PutUpdatesTheCreatorsComment()
        {
            var id = (string)(await Upsert(this.host, "bob", "{'Text':'draft','SharedMode':'Public','FQN':'P.Flow','DateTime':'2026-03-03T09:00:00Z'}"))["Id"];
            // PUT takes a single Values object, not an array, together with Type. The reply keeps
            // the FQN that was set when the comment was created.
            var put = JToken.Parse(await this.host.SendAsync("bob", HttpMethod.Put, "Comments('" + id + "')", "{'Type':'ProcessValue','Values':{'Text':'final','SharedMode':'Private'}}"));
            Assert.Equal("P.Flow", (string)put["FQN"]);
            var stored = await this.host.GetJsonAsync("bob", "Comments('" + id + "')");
            Assert.Equal("final", (string)stored["Text"]);
            Assert.Equal("Private", (string)stored["SharedMode"]);
            // c2 is not bob's comment, so his PUT is refused with 401.
            await this.host.SendAsync("bob", HttpMethod.Put, "Comments('c2')", "{'Type':'ProcessValue','Values':{'Text':'x','SharedMode':'Public'}}", HttpStatusCode.Unauthorized);
            // The missing-Type check runs even though the comment exists and belongs to the
            // caller.
            Assert.Equal("Either 'Type' or 'Values' property is missing", await this.host.SendAsync("bob", HttpMethod.Put, "Comments('" + id + "')", "{'Values':{'Text':'x','SharedMode':'Public'}}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task DeleteRemovesTheCreatorsComment()
        {
            var id = (string)(await Upsert(this.host, "bob", "{'Text':'gone','SharedMode':'Public','FQN':'P.Flow','DateTime':'2026-03-03T10:00:00Z'}"))["Id"];
            // A caller other than the creator gets 401 when deleting, and the comment survives for
            // the next line.
            await this.host.SendAsync("cat", HttpMethod.Delete, "Comments('" + id + "')", null, HttpStatusCode.Unauthorized);
            Assert.Equal("Deleted comments successfully", await this.host.SendAsync("bob", HttpMethod.Delete, "Comments('" + id + "')", null));
            // A second delete of the same id gives 404, so delete is not idempotent in its status.
            await this.host.SendAsync("bob", HttpMethod.Delete, "Comments('" + id + "')", null, HttpStatusCode.NotFound);
        }

        [Theory]
        [InlineData("{'Text':'t','FQN':'P.Flow','DateTime':'2026-03-03T00:00:00Z'}", "Property: 'SharedMode' is missing")]
        [InlineData("{'Text':'t','SharedMode':'Team','FQN':'P.Flow','DateTime':'2026-03-03T00:00:00Z'}", "SharedMode: 'Team' is not supported")]
        [InlineData("{'Text':' ','SharedMode':'Public','FQN':'P.Flow','DateTime':'2026-03-03T00:00:00Z'}", "Property: 'Text' is empty")]
        [InlineData("{'Text':'{1025}','SharedMode':'Public','FQN':'P.Flow','DateTime':'2026-03-03T00:00:00Z'}", "Property: 'Text' exceeded maximum supported length: 1024")]
        [InlineData("{'Text':'t','SharedMode':'Public','Id':''}", "Property: 'Id' doesn't has valid Id")]
        [InlineData("{'Text':'t','SharedMode':'Public','Id':null}", "Property: 'Id' doesn't has valid Id")]
        [InlineData("{'Text':'t','SharedMode':'Public','DateTime':'2026-03-03T00:00:00Z'}", "Property: 'FQN' is missing")]
        [InlineData("{'Text':'t','SharedMode':'Public','FQN':'P.Flow','DateTime':'noon'}", "Property: 'DateTime' has invalid time format: noon")]
        public async Task CommentRulesRejectTheItem(string item, string message)
        {
            // Each item is the only value of the only group, so every expected message starts with
            // index 1 and 1. The {1025} marker becomes 1025 'a' characters, one over the 1024
            // limit. Other rows use: whitespace-only Text counts as empty; an empty or null Id is
            // refused even though a missing Id means "create"; a new item without FQN is reported
            // as missing FQN.
            var body = "{'upsert':[{'Type':'ProcessValue','Values':[" + item.Replace("{1025}", new string('a', 1025)) + "]}]}";
            Assert.Equal("Upsert Index: 1 - Comment Index: 1 has invalid value; " + message, await this.host.SendAsync("bob", HttpMethod.Post, "Comments", body, HttpStatusCode.BadRequest));
        }

        [Theory]
        [InlineData("'Top':-1", "Limit must have a non-negative value: Parameter 'Top'")]
        [InlineData("'SharedMode':'Team'", "Shared mode: 'Team' is not supported")]
        [InlineData("'FQN':[]", "ProcessValue comment query should have valid FQN")]
        [InlineData("'FQN':['P.Temp','']", "ProcessValue comment query should have valid FQN")]
        [InlineData("'FQN':{101}", "ProcessValue comment query exceeded maximum FQN count: 100")]
        public async Task CommentQueryRulesRejectTheQuery(string part, string message)
        {
            // {101} becomes a JSON array of 101 names, T0 to T100, one over the limit of 100.
            part = part.Replace("{101}", new JArray(Enumerable.Range(0, 101).Select(i => "T" + i)).ToString());
            // The default FQN list is left out when the row supplies its own FQN, so the body
            // never has the key twice. For example, "'Top':-1" gives
            // {'query':{'Type':'ProcessValue','FQN':['P.Temp'],'Top':-1}}.
            var body = "{'query':{'Type':'ProcessValue'" + (part.StartsWith("'FQN'") ? string.Empty : ",'FQN':['P.Temp']") + "," + part + "}}";
            Assert.Equal(message, await this.host.SendAsync("bob", HttpMethod.Post, "Comments", body, HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task ContentsAreFilteredPagedAndSeenByOwnerOrShare()
        {
            // ContentType 2 is the chart type (the ChartType rule below ties them). bob sees no
            // chart.
            Assert.Empty((await this.host.GetJsonAsync("bob", "Contents?$filter=ContentType eq 2"))["value"]);
            // cat does see a chart named 'Flow chart', so what each caller gets differs by caller.
            var charts = await this.host.GetJsonAsync("cat", "Contents?$filter=ContentType eq 2 and Name eq 'Flow chart'");
            Assert.Equal("C1", (string)charts["value"].Single()["URL"]);
            // Without IncludeLayoutData the LayoutInfo property comes back null.
            Assert.Null(charts["value"][0]["LayoutInfo"]);
            // The bare x parameter does not stop the query. With IncludeLayoutData=true,
            // LayoutInfo is an array of JSON strings.
            var layout = await this.host.GetJsonAsync("bob", "Contents?x&$filter=Keywords/any(k:k eq 'boiler')&IncludeLayoutData=true");
            Assert.Equal("{\"pane\":1}", (string)layout["value"].Single()["LayoutInfo"][0]);
            // The 501 fixture contents tagged 'page' belong to cat and are shared, so bob can list
            // them. The first page stops at 500.
            var first = await this.host.GetJsonAsync("bob", "Contents?$filter=Keywords/any(k:k eq 'page')");
            Assert.Equal(500, first["value"].Count());
            // The next link brings the single remaining content, named "page 500".
            Assert.Equal("page 500", (string)(await this.host.GetJsonAsync("bob", (string)first["@odata.nextLink"]))["value"].Single()["Name"]);
        }

        [Fact]
        public async Task ContentByUrlIsListedAndLastAccessedOnesNarrowed()
        {
            // cat creates the content, and bob then reads it by URL. Reading by URL wraps the
            // result in a value array.
            var url = await CreateContent(this.host, "cat", "{'Name':'Seen','LayoutInfo':['{}']}");
            Assert.Equal("Seen", (string)(await this.host.GetJsonAsync("bob", "Contents('" + url + "')?UpdateLookup=true"))["value"].Single()["Name"]);
            // With LookupLastAccessedContents=true, each item is cut down to exactly the four
            // properties compared below. They are sorted by name before comparing, so their order
            // in the reply does not matter.
            var recent = await this.host.GetJsonAsync("cat", "Contents?LookupLastAccessedContents=true&$filter=Name eq 'Seen'");
            Assert.Equal(new[] { "ContentType", "Name", "URL", "UserID" }, recent["value"].Single().Children<JProperty>().Select(p => p.Name).OrderBy(n => n));
            // A URL made only of whitespace is refused with 400 before any lookup.
            Assert.Equal("Invalid URL", await this.host.SendAsync("bob", HttpMethod.Get, "Contents(' ')", null, HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task PostQueriesUpsertsInEachModeAndDeletes()
        {
            // The POST query form takes a URL list and IncludeLayoutData in the body.
            var query = JToken.Parse(await this.host.SendAsync("bob", HttpMethod.Post, "Contents", "{'Query':{'URL':['L1'],'IncludeLayoutData':true}}"));
            Assert.Equal("Boiler layout", (string)query["value"].Single()["Name"]);
            // Top alone is not a query. One of ContentType, URL, Name or Keywords must be present.
            Assert.Equal("Content query should have either valid ContentType or URL or Name or Keywords", await this.host.SendAsync("bob", HttpMethod.Post, "Contents", "{'Query':{'Top':5}}", HttpStatusCode.BadRequest));

            var url = await CreateContent(this.host, "bob", "{'Name':'Modes','Keywords':['m'],'LayoutInfo':['{ \"a\" : 1 }']}");
            // A second upsert with the same Name, but with no URL and no Overwrite, gives 409.
            Assert.Equal("Content name 'Modes' already exists", await this.host.SendAsync("bob", HttpMethod.Post, "Contents", "{'Upsert':{'Name':'Modes','LayoutInfo':['{}']}}", HttpStatusCode.Conflict));
            // Giving the existing URL updates that content in place and returns the same URL.
            Assert.Equal(url, await CreateContent(this.host, "bob", "{'URL':'" + url + "','Name':'Modes','Keywords':['m'],'LayoutInfo':['{\"a\":2}']}"));
            // Overwrite=true with the same Name also replaces the existing content instead of
            // conflicting.
            Assert.Equal(url, await CreateContent(this.host, "bob", "{'Name':'Modes','Overwrite':true,'Keywords':['m'],'LayoutInfo':['{\"a\":3}']}"));
            // Duplicate=true is sent in the query string here. cat copies bob's content under a
            // new name and gets a new URL.
            var copy = await CreateContent(this.host, "cat", "{'Name':'Copy','URL':'" + url + "'}", "?Duplicate=true");
            Assert.NotEqual(url, copy);
            var both = await this.host.GetJsonAsync("cat", "Contents?$filter=Keywords/any(k:k eq 'm')&IncludeLayoutData=true&$orderby=Name&$select=Name,UserID,LayoutInfo");
            // The copy belongs to cat but carries the keyword 'm' and bob's latest layout, so it
            // copies the source's layout and keywords. $orderby=Name puts "Copy" before "Modes".
            Assert.Equal(new[] { "Copy cat@plant.example {\"a\":3}", "Modes bob@plant.example {\"a\":3}" }, both["value"].Select(c => c["Name"] + " " + c["UserID"] + " " + c["LayoutInfo"][0]));

            // cat deletes three URLs in one call. Only the copy is cat's, so the mixed outcome
            // comes back as 207.
            var deleted = await this.host.SendAsync("cat", HttpMethod.Post, "Contents", "{'Delete':{'URL':['" + copy + "','" + url + "','nope']}}", (HttpStatusCode)207);
            // Only the failures are listed, joined by ';' in request order. The deleted copy is
            // not mentioned.
            Assert.Equal("User is not permitted to delete content '" + url + "';Content 'nope' doesn't exist", deleted);
            // Reading a deleted URL gives 200 with an empty value array, not 404.
            Assert.Empty((await this.host.GetJsonAsync("cat", "Contents('" + copy + "')"))["value"]);
        }

        [Fact]
        public async Task PutUpdatesAndDeleteRemovesOneContent()
        {
            var url = await CreateContent(this.host, "bob", "{'Name':'Put me','LayoutInfo':['{}']}");
            // Duplicate=true and the extra x in a PUT query string don't create a copy. The reply
            // still carries the same URL.
            var put = JToken.Parse(await this.host.SendAsync("bob", HttpMethod.Put, "Contents('" + url + "')?Duplicate=true&x", "{'Name':'Put done','LayoutInfo':['{}']}"));
            Assert.Equal(url, (string)put["value"].Single()["URL"]);
            Assert.Equal("Put done", (string)(await this.host.GetJsonAsync("bob", "Contents('" + url + "')"))["value"].Single()["Name"]);
            // Only the owner may delete here. cat gets 401 and the content stays for bob's delete.
            await this.host.SendAsync("cat", HttpMethod.Delete, "Contents('" + url + "')", null, HttpStatusCode.Unauthorized);
            Assert.Equal("Deleted content successfully", await this.host.SendAsync("bob", HttpMethod.Delete, "Contents('" + url + "')", null));
            // The second delete gives 404 with the URL in the message.
            Assert.Equal("Content '" + url + "' doesn't exist", await this.host.SendAsync("bob", HttpMethod.Delete, "Contents('" + url + "')", null, HttpStatusCode.NotFound));
        }

        [Theory]
        [InlineData("{'Name':'{101}','LayoutInfo':['{}']}", 400, "Content name contains more than supported '100' characters")]
        [InlineData("{'Name':'a/b','LayoutInfo':['{}']}", 400, "Content name cannot use these special characters: \\, /, :, *, ?, \", <, >, |")]
        [InlineData("{'Name':'n','Keywords':['a b'],'LayoutInfo':['{}']}", 400, "Content keyword name cannot use these special characters: \\, /, :, *, ?, \", <, >, |, ,, ;, Whitespace")]
        [InlineData("{'Name':'n','Keywords':{21},'LayoutInfo':['{}']}", 400, "Content has more than supported '20' keywords")]
        [InlineData("{'Name':'n','LayoutInfo':[]}", 400, "Content doesn't have valid LayoutInfo input")]
        [InlineData("{'Name':'n','LayoutInfo':['[1]']}", 400, "LayoutInfo part 0 is not a JSON object")]
        [InlineData("{'Name':'n','ContentType':2,'LayoutInfo':['{}']}", 400, "Chart content should have valid ChartType")]
        [InlineData("{'Name':'n','ContentType':3,'LayoutInfo':['{}']}", 400, "Invalid ContentType '3'")]
        [InlineData("{'Name':'n','Duplicate':true,'Overwrite':true}", 400, "Duplicate and overwrite content operations can't be performed together")]
        [InlineData("{'URL':'nope','LayoutInfo':['{}']}", 404, "Content 'nope' doesn't exist")]
        public async Task ContentRulesRejectTheUpsert(string content, int status, string message)
        {
            // The quoted '{101}' becomes a 101-character name (limit 100), and {21} becomes 21
            // keywords, k0 to k20 (limit 20). The first Replace matches the quotes as well, so the
            // {21} marker is left alone. Other rows use: 'a b' fails only for its whitespace; the
            // '[1]' row shows that LayoutInfo parts are counted from 0 and must be objects; the
            // Duplicate plus Overwrite row has no LayoutInfo yet gets the Duplicate message, so
            // that check comes first.
            content = content.Replace("'{101}'", "'" + new string('a', 101) + "'").Replace("{21}", new JArray(Enumerable.Range(0, 21).Select(i => "k" + i)).ToString());
            Assert.Equal(message, await this.host.SendAsync("bob", HttpMethod.Post, "Contents", "{'Upsert':" + content + "}", (HttpStatusCode)status));
        }

        [Fact]
        public async Task OwnersAreTheCallerOrWhomAnApiKeyOrAdministratorNames()
        {
            // The key token must name an owner in the body. The expected text ends with a space
            // and is matched exactly.
            Assert.Equal("Either UserID is missing or invalid ", await this.host.SendAsync("key", HttpMethod.Post, "Contents", "{'Upsert':{'Name':'Keyed','LayoutInfo':['{}']}}", HttpStatusCode.BadRequest));
            // With UserID and first and last names, the key token creates content owned by that
            // user, and UserName is built as first name, space, last name.
            var keyed = await CreateContent(this.host, "key", "{'Name':'Keyed','UserID':'dan@plant.example','CreatedUserFirstName':'Dan','CreatedUserLastName':'Doe','LayoutInfo':['{}']}");
            // cat sends the same owner fields plus IsApiKey=true, but the content stays cat's (see
            // the expected pair below), so the body flag does not grant naming another owner.
            var chosen = await CreateContent(this.host, "cat", "{'Name':'Chosen','UserID':'dan@plant.example','CreatedUserFirstName':'Dan','IsApiKey':true,'LayoutInfo':['{}']}");
            var owners = await this.host.GetJsonAsync("ann", "Contents?$filter=Name eq 'Keyed' or Name eq 'Chosen'&$orderby=Name");
            // cat's content has no name fields, so its UserName equals its UserID.
            Assert.Equal(new[] { "cat@plant.example cat@plant.example", "dan@plant.example Dan Doe" }, owners["value"].Select(c => c["UserID"] + " " + c["UserName"]));
            await this.host.SendAsync("bob", HttpMethod.Put, "Contents('" + chosen + "')", "{'Name':'Taken','LayoutInfo':['{}']}", HttpStatusCode.Unauthorized);
            // The administrator may change another user's content.
            await this.host.SendAsync("ann", HttpMethod.Put, "Contents('" + keyed + "')", "{'Name':'Moderated','LayoutInfo':['{}']}");
            // That change does not move ownership to the administrator.
            Assert.Equal("dan@plant.example", (string)(await this.host.GetJsonAsync("bob", "Contents('" + keyed + "')"))["value"].Single()["UserID"]);
            // The administrator may also delete content owned by another user.
            Assert.Equal("Deleted content successfully", await this.host.SendAsync("ann", HttpMethod.Delete, "Contents('" + chosen + "')", null));
        }

        private static async Task<JToken> Upsert(TestHost host, string token, string item)
        {
            // Wraps the item as the only value of a single ProcessValue upsert group. The expected
            // status is SendAsync's default, so a refused item makes this call fail.
            var text = await host.SendAsync(token, HttpMethod.Post, "Comments", "{'upsert':[{'Type':'ProcessValue','Values':[" + item + "]}]}");
            return JToken.Parse(text)["value"].Single();
        }

        private static async Task<string> CreateContent(TestHost host, string token, string content, string query = "")
        {
            // The query text is appended right after "Contents", so a caller must start it with
            // "?".
            var text = await host.SendAsync(token, HttpMethod.Post, "Contents" + query, "{'Upsert':" + content + "}");
            // Every content upsert in these tests returns a value array with one item, and its URL
            // is the handle later requests use.
            return (string)JToken.Parse(text)["value"].Single()["URL"];
        }

        /// <summary>
        /// The host on comments.json with 501 public comments and 501 shared contents of cat's
        /// added, one more than a page.
        /// </summary>
        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(Start())
            {
            }

            private static TestHost Start()
            {
                // Loads comments.json from the test output's data folder and changes the parsed
                // tree in memory before the host is built from it.
                var data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "comments.json")));
                var tenant = data["Tenants"][0];
                // 501 is one more than the 500-item page, so both paging tests get exactly one
                // item on their second page.
                for (var i = 0; i < 501; i++)
                {
                    ((JArray)tenant["Comments"]).Add(JObject.FromObject(new { Id = "p" + i, Text = i.ToString(), SharedMode = "Public", Type = "ProcessValue", CreatedUserId = "cat@plant.example", DynamicProperties = new { FQN = "P.Page", DateTime = new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc).AddSeconds(i) } }));
                    ((JArray)tenant["Contents"]).Add(JObject.FromObject(new { URL = "p" + i, Name = "page " + i.ToString("000"), UserID = "cat@plant.example", SharedMode = 74, SharedDateTime = "2026-03-01T00:00:00Z", Keywords = new[] { "page" } }));
                }

                // Passing the JObject rather than a file name puts the added records in the host's
                // data.
                return TestHost.FromData(data);
            }
        }
    }
}
