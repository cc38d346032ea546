/*
 * Checks the News endpoint, its helper validators and the ChartClickEvents endpoint against
 * news.json. GET and POST Query take a time window and a Location and return stories, and POST
 * Upsert stores stories, time zones or drills, depending on Type. A stored story must name FQNs
 * that exist. The errors from each value are joined with ';' into one 400 reply. Two tests call
 * NewsValidator directly to pin down how a window is completed and how time zones and drills are
 * checked. All HTTP calls go through the shared fixture host, so the story stored in one test
 * stays visible to the others.
 */
namespace ElleLix.Historian.ODataV2.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// News stories, their users' settings and chart clicks, on news.json.
    /// </summary>
    public class NewsTests : IClassFixture<NewsTests.Fixture>
    {
        /// <summary>
        /// The window runs four whole days and is shared by the GET tests and the check after the
        /// upsert.
        /// </summary>
        private const string Window = "StartDateTime=2026-02-27T00:00:00Z&EndDateTime=2026-03-03T00:00:00Z";
        private readonly TestHost host;

        public NewsTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task GetGivesTheWindowsStoriesBestFirst()
        {
            // The filter uses the lower-case property names of the stored stories, and $select
            // keeps only title.
            var news = await this.host.GetJsonAsync("bob", "News?" + Window + "&$filter=location eq 'North' or location eq 'South'&$select=title");
            // Assert.Equal compares the sequence, so the order in which the service returns
            // stories is part of the test.
            Assert.Equal(new[] { "Flow drop", "Temperature rise" }, news["value"].Select(n => (string)n["title"]));
            // Location can also be a plain query parameter. A wider window brings in a story
            // before s3, and s1 must come after s3.
            var north = await this.host.GetJsonAsync("bob", "News?StartDateTime=2026-01-01T00:00:00Z&EndDateTime=2026-03-03T00:00:00Z&Location=North");
            Assert.Equal(new[] { "s3", "s1" }, north["value"].Select(n => (string)n["Id"]));
            // A start later than the end gives 400 with this exact text.
            Assert.Equal("StartDateTime is greater than EndDateTime", await this.host.SendAsync("bob", HttpMethod.Get, "News?StartDateTime=2026-03-04T00:00:00Z&EndDateTime=2026-03-03T00:00:00Z", null, HttpStatusCode.BadRequest));
            // An end time that won't parse is quoted back in the message.
            Assert.Equal("Invalid End date time 'soon'", await this.host.SendAsync("bob", HttpMethod.Get, "News?EndDateTime=soon", null, HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task PostQueryGivesTheStoriesOfItsLocation()
        {
            // POST Query takes the same window and Location as JSON properties.
            var south = JToken.Parse(await Post(this.host, "{'Query':{'StartDateTime':'2026-02-27T00:00:00Z','EndDateTime':'2026-03-03T00:00:00Z','Location':'South'}}"));
            Assert.Equal("s2", (string)south["value"].Single()["Id"]);
            // A window with no stories gives an empty value array, not 404.
            Assert.Empty(JToken.Parse(await Post(this.host, "{'Query':{'StartDateTime':'2025-01-01T00:00:00Z','EndDateTime':'2025-01-02T00:00:00Z'}}"))["value"]);
            await Post(this.host, "{'Query':{'StartDateTime':'2026-03-04T00:00:00Z','EndDateTime':'2026-03-03T00:00:00Z'}}", HttpStatusCode.BadRequest);
            // A body without Query or Upsert gets the generic input message. An empty body is also
            // 400.
            Assert.Equal("Invalid Post input parameter. Please verify your input", await Post(this.host, "{}", HttpStatusCode.BadRequest));
            await Post(this.host, string.Empty, HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task UpsertStoresStoriesOfKnownTags()
        {
            // No Type is given, so the values are taken as stories. The supplied id is replaced,
            // the dotted property name is dropped and schemaversion "1.0" is added.
            var stored = JToken.Parse(await Post(this.host, "{'Upsert':{'Values':[{'id':'mine','fqns':['P.Temp','P.Flow'],'score':0.95,'a.b':1,'datetime':'2026-03-02T12:00:00Z','title':'Posted'}]}}"))["value"].Single();
            Assert.NotEqual("mine", (string)stored["Id"]);
            Assert.Null(stored["a.b"]);
            Assert.Equal("1.0", (string)stored["schemaversion"]);
            var news = await this.host.GetJsonAsync("cat", "News?" + Window);
            // The new story comes first in cat's list, and its fqns keep the order in which they
            // were sent.
            Assert.Equal(stored["Id"], news["value"][0]["Id"]);
            Assert.Equal(new[] { "P.Temp", "P.Flow" }, news["value"][0]["fqns"].Select(f => (string)f));
            // One unknown FQN fails the whole value. The message ends with a space and is matched
            // exactly.
            Assert.Equal("Could not find FQN: 'P.Nope' ", await Post(this.host, "{'Upsert':{'Type':'News','Values':[{'fqns':['P.Temp','P.Nope']}]}}", HttpStatusCode.BadRequest));
            // FQN lookup is case-sensitive: 'p.temp' isn't found. The second value has no FQN, and
            // the two errors are joined with ';' in value order.
            Assert.Equal("Could not find FQN: 'p.temp' ;No FQN exist in user input", await Post(this.host, "{'Upsert':{'Values':[{'fqn':'p.temp'},{'title':'none'}]}}", HttpStatusCode.BadRequest));
            // A single 'fqn' property is accepted, yet the second value's error still makes the
            // request 400.
            Assert.Equal("No FQN exist in user input", await Post(this.host, "{'Upsert':{'Values':[{'fqn':'P.Temp'},{'title':'none'}]}}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task UpsertTakesTimeZonesAndDrills()
        {
            // Type matching is shown with 'Timezones' and lower-case 'drills'. Both succeed with
            // the default 200.
            await Post(this.host, "{'Upsert':{'Type':'Timezones','Values':[{'Country':'France','City':'Paris'}]}}");
            await Post(this.host, "{'Upsert':{'Type':'drills','Values':[{'StoryID':'s1'}]}}");
            // Time zone errors count values from 0, so the only value is index 0.
            Assert.Equal("Time zone at index 0 needs a Country and a City", await Post(this.host, "{'Upsert':{'Type':'Timezones','Values':[{'Country':'France'}]}}", HttpStatusCode.BadRequest));
            Assert.Equal("Upsert type 'Polls' is unsupported", await Post(this.host, "{'Upsert':{'Type':'Polls','Values':[{}]}}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task ChartClickEventsAreAddedAndListed()
        {
            // Adding events answers with a value of true rather than the stored events.
            Assert.True((bool)JToken.Parse(await this.host.SendAsync("bob", HttpMethod.Post, "ChartClickEvents", "{'Events':[{'User':'bob','FavoriteId':'f2','FQN':'P.Flow','Time':'2026-03-02T10:00:00Z','color':'red'}]}"))["value"]);
            var events = (await this.host.GetJsonAsync("cat", "ChartClickEvents"))["value"].Single()["Events"];
            // The existing event has a button and the new one a color. The ?? operator reads
            // whichever is present, so the order is the data's event first and then the new one.
            Assert.Equal(new[] { "zoom", "red" }, events.Select(e => (string)(e["button"] ?? e["color"])));
            // A null Events list is refused with 400 and this text.
            Assert.Equal("Bad request, Input is null or empty object", await this.host.SendAsync("bob", HttpMethod.Post, "ChartClickEvents", "{'Events':null}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public void ValidateDateTimeCompletesTheWindowAndRejectsAReversedOne()
        {
            var open = new NewsQueryParameter { EndDateTime = new DateTimeOffset(2026, 3, 4, 0, 0, 0, TimeSpan.Zero) };
            // The validator fills in missing parts of the parameter in place, besides returning a
            // status.
            Assert.Equal(NewsStatus.Success, NewsValidator.ValidateDateTime(open).OperationStatus);
            // A missing start is set to the end minus three days.
            Assert.Equal(open.EndDateTime.AddDays(-3), open.StartDateTime);
            var none = new NewsQueryParameter();
            NewsValidator.ValidateDateTime(none);
            // With neither bound set, the end is set to about now, within one minute.
            Assert.True(DateTimeOffset.UtcNow - none.EndDateTime < TimeSpan.FromMinutes(1));
            // A start even one tick after the end gives BadRequest.
            var reversed = NewsValidator.ValidateDateTime(new NewsQueryParameter { StartDateTime = open.EndDateTime.AddTicks(1), EndDateTime = open.EndDateTime });
            Assert.Equal(HttpStatusCode.BadRequest, reversed.StatusCode);
        }

        [Fact]
        public void TimeZonesNeedCountryAndCityAndDrillsAStory()
        {
            Assert.Equal(NewsStatus.Success, NewsValidator.ValidateTimeZones(new List<NewsTimeZone> { new NewsTimeZone { Country = "Peru", City = "Lima" } }).OperationStatus);
            // The second item lacks Country, and the message names index 1, counting from 0.
            Assert.Equal("Time zone at index 1 needs a Country and a City", NewsValidator.ValidateTimeZones(new List<NewsTimeZone> { new NewsTimeZone { Country = "Peru", City = "Lima" }, new NewsTimeZone { City = "Lima" } }).ErrorMessage);
            Assert.Equal(NewsStatus.Success, NewsValidator.ValidateDrills(new List<NewsDrill> { new NewsDrill { StoryID = "s1" } }).OperationStatus);
            // A StoryID of only whitespace counts as missing.
            Assert.Equal(HttpStatusCode.BadRequest, NewsValidator.ValidateDrills(new List<NewsDrill> { new NewsDrill { StoryID = " " } }).StatusCode);
        }

        private static Task<string> Post(TestHost host, string json, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // Every News call in these tests is made as bob and expects 200 unless told otherwise.
            return host.SendAsync("bob", HttpMethod.Post, "News", json, expected);
        }

        public sealed class Fixture : HostFixture
        {
            /// <summary>
            /// The host is built straight from news.json, and the stories and events stored by
            /// these tests stay in it.
            /// </summary>
            public Fixture() : base(new TestHost("news.json"))
            {
            }
        }
    }
}
