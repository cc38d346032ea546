/*
 * Tests that check the ProcessValues endpoint against one fixed data file, reached as the "pv"
 * caller. The tests pick values by OData $filter, by TagFilter plus a time window, by a SQL
 * statement and by a posted JSON query. They also follow next links page by page. Each test builds
 * a request path, sends it through the shared TestHost and compares the JSON rows, or the error
 * text and status, with values counted by hand from the data file. The four private helpers only
 * fix the caller, the entity set and the expected status, so every test goes through the same
 * host.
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
    /// ProcessValues on tests/data/processvalues.json: by $filter, TagFilter and SQL, paged and posted.
    /// </summary>
    public class ProcessValuesTests : IClassFixture<ProcessValuesTests.Fixture>
    {
        /// <summary>
        /// A twelve-hour window with inclusive ends, so a value stamped exactly at noon is still
        /// returned.
        /// </summary>
        private const string Morning = "DateTime ge 2026-03-28T00:00:00Z and DateTime le 2026-03-28T12:00:00Z";
        private readonly TestHost host;

        public ProcessValuesTests(Fixture fixture)
        {
            // xUnit builds the fixture once for this class, so every test here shares one host and
            // one loaded data file.
            this.host = fixture.Host;
        }

        [Fact]
        public async Task StoredOrCyclicValuesOfTheChosenTagsInTheWindow()
        {
            var raw = await this.Get("ProcessValues?$filter=(FQN eq 'Line1.Flow' or FQN eq 'Line1.Mode') and " + Morning);
            // Line1.Mode holds text states, so its rows carry a null Value and the text in Text;
            // the selector reads whichever is set, which lets numeric and text tags be compared in
            // one list.
            Assert.Equal(new[] { "Line1.Flow 10", "Line1.Flow 14", "Line1.Flow 18", "Line1.Mode Auto", "Line1.Mode Manual", "Line1.Mode Auto" }, raw["value"].Select(v => v["FQN"] + " " + (v["Value"].Type == JTokenType.Null ? v["Text"] : v["Value"])));

            // Resolution is in milliseconds: 10800000 is three hours, so the window from 00:00 to
            // 12:00 gives five points, at 00, 03, 06, 09 and 12.
            var cyclic = await this.Get("ProcessValues?$filter=FQN eq 'Line1.Valve' and " + Morning + "&RetrievalMode=Cyclic&Resolution=10800000&$select=DateTime,Value");
            Assert.Equal(new[] { 0.0, 1, 1, 0, 0 }, cyclic["value"].Select(v => (double)v["Value"]));
            Assert.Equal("2026-03-28T03:00:00", ((DateTime)cyclic["value"][1]["DateTime"]).ToString("s"));
            // $select names only DateTime and Value, so FQN must be missing from each row, not
            // null-valued.
            Assert.Null(cyclic["value"][1]["FQN"]);

            // The start time comes after the end time, so the request is refused with 400 before
            // any values are read.
            Assert.Equal("StartDateTime is greater than EndDateTime", await this.Error("ProcessValues?$filter=FQN eq 'Line1.Flow' and DateTime ge 2026-03-29T00:00:00Z and DateTime le 2026-03-28T00:00:00Z", HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task TagFilterPicksTheTagsUpToAHundred()
        {
            // TagFilter picks tags by their properties instead of by name; the window 00:00 to
            // 06:00 holds two Flow values and one Temp value.
            var north = await this.Get("ProcessValues?TagFilter=Area eq 'North'&StartDateTime=2026-03-28T00:00:00Z&EndDateTime=2026-03-28T06:00:00Z");
            Assert.Equal(new[] { "Line1.Flow", "Line1.Flow", "Line1.Temp" }, TestHost.Fqns(north));
            var notTemp = await this.Get("ProcessValues?TagFilter=Area eq 'North' and FQN ne 'Line1.Temp'&StartDateTime=2026-03-28T00:00:00Z&EndDateTime=2026-03-28T06:00:00Z");
            Assert.Equal(new[] { "Line1.Flow", "Line1.Flow" }, TestHost.Fqns(notTemp));
            // A query with no tag chosen answers 204 with no body, so the parsed result is null.
            Assert.Null(await this.Get("ProcessValues?StartDateTime=2026-03-28T00:00:00Z", HttpStatusCode.NoContent));

            // A hundred named tags and the one the tag filter adds are one too many.
            var hundred = string.Join(" or ", Enumerable.Range(0, 100).Select(i => "FQN eq 'X" + i + "'"));
            // The check counts the named FQNs together with the tags the filter adds, so 100 names
            // plus one tag in the West area make 101 and are refused with 412.
            Assert.Equal("Query has more than supported '100' FQN list", await this.Error("ProcessValues?$filter=" + hundred + "&TagFilter=Area eq 'West'", HttpStatusCode.PreconditionFailed));
        }

        [Fact]
        public async Task SqlGivesTheFilterTheColumnsAndTheCount()
        {
            // The stray "x" parameter before sql must be ignored; only the escaped statement picks
            // the rows.
            var top = await this.Get("ProcessValues?x&sql=" + Uri.EscapeDataString("SELECT TOP 2 FQN, DateTime, Value FROM ProcessValues WHERE FQN='Line1.Flow' AND DateTime>='2026-03-28T06:00:00Z' AND DateTime<='2026-03-29T00:00:00Z'"));
            Assert.Equal(new[] { 14.0, 18 }, top["value"].Select(v => (double)v["Value"]));
            // The row properties keep the order of the SELECT list, not the order of the entity's
            // own properties.
            Assert.Equal(new[] { "FQN", "DateTime", "Value" }, ((JObject)top["value"][0]).Properties().Select(p => p.Name));

            // Six-hour cyclic points over 06:00 to 18:00 give three points for each tag, Flow
            // first and then Temp, which makes six values in all.
            var cyclic = await this.Sql("SELECT * FROM ProcessValues WHERE (FQN='Line1.Flow' OR FQN='Line1.Temp') AND DateTime>='2026-03-28T06:00:00Z' AND DateTime<='2026-03-28T18:00:00Z' AND RetrievalMode='Cyclic' AND Resolution=21600000");
            Assert.Equal(new[] { 14.0, 18, 12, 50, 60, 60 }, cyclic["value"].Select(v => (double)v["Value"]));

            // A statement that cannot be parsed answers 500, not 400.
            Assert.Equal("Invalid SQL Query.", await this.Error("ProcessValues?sql=" + Uri.EscapeDataString("SELECT FROM WHERE"), HttpStatusCode.InternalServerError));
            // A DELETE gets the same answer as an unparsable statement, so only SELECT is read.
            Assert.Equal("Invalid SQL Query.", await this.Error("ProcessValues?sql=" + Uri.EscapeDataString("DELETE FROM ProcessValues WHERE FQN='Line1.Flow'"), HttpStatusCode.InternalServerError));
            // A SELECT with no WHERE clause gives neither tags nor a window, and is refused with
            // its own message.
            Assert.Equal("Valid Filter Clause is not provided", await this.Error("ProcessValues?sql=" + Uri.EscapeDataString("SELECT * FROM ProcessValues"), HttpStatusCode.InternalServerError));
        }

        [Fact]
        public async Task NextPagesFollowTheLinkUntilTheRowsRunOut()
        {
            // One-minute cyclic points over 48 hours with both ends included give 48 × 60 + 1 =
            // 2881 points per tag, 5762 in all.
            const string Minutes = "ProcessValues?$filter=(FQN eq 'Line1.Flow' or FQN eq 'Line1.Temp') and DateTime ge 2026-03-28T00:00:00Z and DateTime le 2026-03-30T00:00:00Z&RetrievalMode=Cyclic&Resolution=60000";
            var first = await this.Get(Minutes);
            // A page holds at most 5000 rows, so the first page is full and carries a next link.
            Assert.Equal(5000, first["value"].Count());
            var next = (string)first["@odata.nextLink"];
            var second = await this.Get(next);
            // The second page holds the remaining 5762 − 5000 = 762 rows.
            Assert.Equal(2 * 2881 - 5000, second["value"].Count());
            // Flow fills the first 2881 rows, so the second page starts at Temp's row 5000 − 2881
            // = 2119, which is 2119 minutes after the window start: 35 hours 19 minutes later, at
            // 11:19 on the next day.
            Assert.Equal("Line1.Temp 2026-03-29T11:19:00", second["value"][0]["FQN"] + " " + ((DateTime)second["value"][0]["DateTime"]).ToString("s"));
            Assert.Null(second["@odata.nextLink"]);

            // A $top above 5000 is cut to 5000 rows, and the next link asks for the rest.
            var over = await this.Get(Minutes + "&$top=5500");
            // $top=5500 asks for more than a page, so the first page still holds only 5000 rows.
            Assert.Equal(5000, over["value"].Count());
            var rest = await this.Get((string)over["@odata.nextLink"]);
            // The next link asks only for the 500 rows left of the 5500 asked for, and carries no
            // further link.
            Assert.Equal(500, rest["value"].Count());
            Assert.Null(rest["@odata.nextLink"]);
            // The escaped '+' of a time offset stays escaped in the next link that lowers $top.
            var offset = await this.Get(Minutes.Replace("00Z and DateTime le", "00%2B00:00 and DateTime le") + "&$top=5500");
            // If the '+' were unescaped it would be read back as a space, and the second request
            // would not give the same 500 rows.
            Assert.Equal(500, (await this.Get((string)offset["@odata.nextLink"]))["value"].Count());

            // The last page drops its continuation, and a forged token is refused.
            Assert.Empty((await this.Get(next))["value"]);
            // A skip token that was not taken from a next link is refused with 400.
            Assert.Equal("Invalid skip token", await this.Error("ProcessValues?$skiptoken=bm90IGEgdG9rZW4=", HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task PostedQueriesAreCheckedAndRead()
        {
            // FQN is asked as Mode then Flow, yet the rows come back with all of Flow's values
            // first; Top 4 then leaves the three Flow values in the morning window and one Mode
            // value.
            var rows = JToken.Parse(await this.Post("{'FQN':['Line1.Mode','Line1.Flow'],'StartDateTime':'2026-03-28T00:00:00Z','EndDateTime':'2026-03-28T12:00:00Z','Top':4,'Skip':0,'Select':'FQN,Value,Text'}"));
            Assert.Equal(new[] { "Line1.Flow", "Line1.Flow", "Line1.Flow", "Line1.Mode" }, TestHost.Fqns(rows));
            // Select lists only FQN, Value and Text, so DateTime is left out of each row.
            Assert.Null(rows["value"][0]["DateTime"]);

            // A posted body is checked by the same window rule as a $filter, but here the text is
            // only required to contain the message.
            Assert.Contains("StartDateTime is greater than EndDateTime", await this.Post("{'FQN':['Line1.Flow'],'StartDateTime':'2026-03-29T00:00:00Z','EndDateTime':'2026-03-28T00:00:00Z'}", HttpStatusCode.BadRequest));
            // A body that names neither FQN nor TagFilter is refused before any other field is
            // read.
            Assert.Contains("Either FQN or TagFilter must be given.", await this.Post("{'Top':5}", HttpStatusCode.BadRequest));
            // A negative Skip is refused by name with 400, even though the tag filter in the body
            // is valid.
            Assert.Equal("Limit must have a non-negative value: Parameter 'Skip'", await this.Post("{'TagFilter':\"Area eq 'South'\",'Skip':-1}", HttpStatusCode.BadRequest));
        }

        private Task<JToken> Get(string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // Every request here is sent with the "pv" caller token and parsed as JSON; the
            // expected status defaults to 200.
            return this.host.GetJsonAsync("pv", path, expected);
        }

        private Task<string> Post(string json, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // Posts the raw JSON body to the ProcessValues set and returns the answer text
            // unparsed, so error texts can be matched with Contains.
            return this.host.SendAsync("pv", HttpMethod.Post, "ProcessValues", json, expected);
        }

        private Task<JToken> Sql(string statement)
        {
            // Escapes the whole statement so its quotes, spaces and signs reach the server
            // unchanged as a single sql value.
            return this.Get("ProcessValues?sql=" + Uri.EscapeDataString(statement));
        }

        private Task<string> Error(string path, HttpStatusCode expected)
        {
            // Returns the raw body text of a GET, so a test can compare the error message exactly.
            return this.host.SendAsync("pv", HttpMethod.Get, path, null, expected);
        }

        public sealed class Fixture : HostFixture
        {
            /// <summary>
            /// Loads processvalues.json; SummariesTests takes this fixture too, so both classes
            /// read the same values.
            /// </summary>
            public Fixture() : base(new TestHost("processvalues.json"))
            {
            }
        }
    }
}
