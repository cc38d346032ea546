/*
 * Tests that check AnalogSummary, StateSummary and EventSummary on the same data as
 * ProcessValuesTests. Summaries are asked for per tag and per interval by $filter and Resolution,
 * by a key, by a posted body with predefined daily or hourly intervals in a named time zone, and
 * with Raw expanded. The expected numbers are worked by hand from the values in the data file; the
 * comments beside them trace the stays. The class takes the ProcessValues fixture, but xUnit
 * builds a separate fixture instance for each class that takes it, so the two classes do not share
 * a host.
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
    /// AnalogSummary, StateSummary and EventSummary on tests/data/processvalues.json.
    /// </summary>
    public class SummariesTests : IClassFixture<ProcessValuesTests.Fixture>
    {
        /// <summary>
        /// One whole UTC day, used as the interval bounds for summaries.
        /// </summary>
        private const string Day28 = "StartDateTime ge 2026-03-28T00:00:00Z and EndDateTime le 2026-03-29T00:00:00Z";
        /// <summary>
        /// A raw window from 05:00 to 11:00, used only by $expand=Raw.
        /// </summary>
        private const string RawWindow = "&StartDateTime=2026-03-28T05:00:00Z&EndDateTime=2026-03-28T11:00:00Z";
        private readonly TestHost host;

        public SummariesTests(ProcessValuesTests.Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task AnalogSummariesArePerTagAndInterval()
        {
            // 10 then 14 for six hours each, then 18 and 12 (bad quality) for six hours each.
            var halves = (await this.Get("AnalogSummary?$filter=FQN eq 'Line1.Flow' and " + Day28 + "&Resolution=43200000"))["value"];
            var names = new[] { "First", "Last", "Minimum", "Maximum", "Average", "StdDev", "Integral", "Count", "OpcQuality", "PercentGood" };
            // First half: ten for six hours, then fourteen for six hours, gives a mean of 12 and a
            // standard deviation of 2; both values are good, so PercentGood is 100.
            Assert.Equal(new[] { 10.0, 14, 10, 14, 12, 2, 12, 2, 192, 100 }, names.Select(n => (double)halves[0][n]));
            // Second half: 18 then 12 gives a mean of 15 and a standard deviation of 3; one of the
            // two values is of bad quality, so PercentGood is 50.
            Assert.Equal(new[] { 18.0, 12, 12, 18, 15, 3, 15, 2, 64, 50 }, names.Select(n => (double)halves[1][n]));
            // The minimum, 12, begins at 18:00, so MinDateTime is that time.
            Assert.Equal("2026-03-28T18:00:00", ((DateTime)halves[1]["MinDateTime"]).ToString("s"));

            // The window starts six hours before the data, so only ten for six hours is held; the
            // Integral is 5, half of the 10 it was in the full first half.
            var keyed = await this.Get("AnalogSummary('Line1.Flow')?x&$filter=StartDateTime ge 2026-03-27T18:00:00Z and EndDateTime lt 2026-03-28T06:00:01Z&Resolution=43200000");
            Assert.Equal(new[] { 5.0, 10 }, new[] { "Integral", "Average" }.Select(n => (double)keyed["value"].Single()[n]));
            // A key with /FQN returns just the tag name as a single value.
            Assert.Equal("Line1.Flow", (string)(await this.Get("AnalogSummary('Line1.Flow')/FQN"))["value"]);
            // The bounds are strict, so the values at 00:00 and at 12:00 are left out and only 14
            // remains.
            Assert.Equal(new[] { 14.0 }, (await this.Get("AnalogSummary('Line1.Flow')/Raw?$filter=DateTime gt 2026-03-28T00:00:00Z and DateTime lt 2026-03-28T12:00:00Z"))["value"].Select(v => (double)v["Value"]));
            // With neither tag nor window given, the answer is 204.
            await this.Get("AnalogSummary", HttpStatusCode.NoContent);
        }

        [Fact]
        public async Task RawIsExpandedOncePerTag()
        {
            var analog = (await this.Get("AnalogSummary?$filter=FQN eq 'Line1.Flow' and " + Day28 + "&Resolution=43200000&$expand=Raw" + RawWindow))["value"];
            // The two twelve-hour intervals each get a summary.
            Assert.Equal(2, analog.Count());
            // The raw values come from RawWindow, not from the interval, so both summaries hold
            // the same single value, 14 at 06:00.
            Assert.All(analog, a => Assert.Equal(new[] { 14.0 }, a["Raw"].Select(v => (double)v["Value"])));

            // With several tags each summary holds its own tag's values only.
            var two = (await this.Get("AnalogSummary?$filter=(FQN eq 'Line1.Flow' or FQN eq 'Line1.Valve') and " + Day28 + "&Resolution=43200000&$expand=Raw" + RawWindow))["value"];
            // Line1.Valve's only value in the raw window is 0, at 09:00, and it is not mixed into
            // Flow's summaries.
            Assert.Equal(new[] { "Line1.Flow 14", "Line1.Flow 14", "Line1.Valve 0", "Line1.Valve 0" }, two.Select(a => a["FQN"] + " " + string.Join(",", a["Raw"].Select(v => v["Value"]))));

            var state = (await this.Get("StateSummary?$filter=FQN eq 'Line1.Mode' and " + Day28 + "&$expand=Raw" + RawWindow))["value"];
            // A summary row is made for each state in the interval, here Auto and then Manual.
            Assert.Equal(new[] { "Auto", "Manual" }, state.Select(s => (string)s["Text"]));
            // Each state row holds the whole raw list of the tag in the window, not just its own
            // state's values.
            Assert.All(state, s => Assert.Equal(new[] { "Manual", "Auto" }, s["Raw"].Select(v => (string)v["Text"])));
            var states = (await this.Get("StateSummary?$filter=(FQN eq 'Line1.Mode' or FQN eq 'Line1.Valve') and " + Day28 + "&$expand=Raw" + RawWindow))["value"];
            // The valve carries numbers and no text, so its raw values are read from Value.
            Assert.Equal(new[] { "Line1.Mode Manual,Auto", "Line1.Mode Manual,Auto", "Line1.Valve 0", "Line1.Valve 0" }, states.Select(s => s["FQN"] + " " + string.Join(",", s["Raw"].Select(v => v["Text"].Type == JTokenType.Null ? v["Value"] : v["Text"]))));
        }

        [Fact]
        public async Task PostedDailySummariesFollowTheLocalDaysAcrossTheDaylightSavingChange()
        {
            const string Body = "{'FQN':['{0}'],'StartDateTime':'2026-03-28T00:00:00Z','EndDateTime':'2026-03-30T00:00:00Z','PredefinedSummary':'Daily','TimeZone':'Europe/Berlin'}";
            var days = JToken.Parse(await this.Post("AnalogSummary", Body.Replace("{0}", "Line1.Flow")))["value"];
            // The 23-hour day is the local day with the daylight-saving change, so the intervals
            // follow the named zone and not UTC.
            Assert.Equal(new[] { 24.0, 23, 24 }, days.Select(d => ((DateTime)d["EndDateTime"] - (DateTime)d["StartDateTime"]).TotalHours));
            // The short day starts at local midnight, 23:00 UTC on the day before.
            Assert.Equal("2026-03-28T23:00:00", ((DateTime)days[1]["StartDateTime"]).ToString("s"));
            // 12 for an hour, then 8, 16 and 20 for six hours each and 10 for four: 316 / 23.
            Assert.Equal(316 / 23.0, (double)days[1]["Average"], 9);

            var modes = JToken.Parse(await this.Post("StateSummary", Body.Replace("{0}", "Line1.Mode")))["value"];
            // The second day's two states add up to 39600 + 43200 = 82800 seconds, the 23 hours of
            // the short day.
            Assert.Equal(new[] { "Auto 75600", "Manual 7200", "Auto 39600", "Manual 43200", "Auto 86400" }, modes.Select(m => m["Text"] + " " + m["Total"]));

            var hours = JToken.Parse(await this.Post("AnalogSummary", "{'FQN':['Line1.Temp'],'StartDateTime':'2026-03-28T00:10:00Z','EndDateTime':'2026-03-28T02:30:00Z','PredefinedSummary':'Hourly','Select':'StartDateTime'}"))["value"];
            // Hourly intervals are aligned to whole hours, so 00:10 to 02:30 gives intervals that
            // start at 00, 01 and 02.
            Assert.Equal(new[] { "00", "01", "02" }, hours.Select(h => ((DateTime)h["StartDateTime"]).ToString("HH")));
            // The posted summaries use the same FQN-or-TagFilter rule as posted process values.
            Assert.Contains("Either FQN or TagFilter", await this.Post("StateSummary", "{'StartDateTime':'2026-03-28T00:00:00Z'}", HttpStatusCode.BadRequest));
            // A time zone name that cannot be resolved is refused with 400 and names the zone.
            Assert.Equal("Invalid time zone 'Mars/Base'.", await this.Post("AnalogSummary", Body.Replace("{0}", "Line1.Flow").Replace("Europe/Berlin", "Mars/Base"), HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task StateSummariesArePerTagIntervalAndState()
        {
            // Closed 00-03, open 03-09, closed from 09 on: the last stay is cut at noon.
            var valve = (await this.Get("StateSummary?$filter=FQN eq 'Line1.Valve' and StartDateTime ge 2026-03-28T00:00:00Z and EndDateTime le 2026-03-28T12:00:00Z&Resolution=43200000"))["value"];
            var names = new[] { "Value", "Count", "Total", "Percent", "Minimum", "Maximum", "Average", "CountContained", "TotalContained", "PercentContained" };
            // Closed stays at 00–03 and 09–12 give two stays and 21600 seconds, which is 50
            // percent of the interval; only 00–03 counts as contained, giving 10800 seconds, or 25
            // percent.
            Assert.Equal(new[] { 0.0, 2, 21600, 50, 10800, 10800, 10800, 1, 10800, 25 }, names.Select(n => (double)valve[0][n]));
            // The one open stay, 03–09, lies wholly inside the interval, so its contained figures
            // equal its full ones.
            Assert.Equal(new[] { 1.0, 1, 21600, 50, 21600, 21600, 21600, 1, 21600, 50 }, names.Select(n => (double)valve[1][n]));
            // LastDateTime is the start of the last closed stay, 09:00, even though that stay is
            // cut at noon.
            Assert.Equal("2026-03-28T09:00:00", ((DateTime)valve[0]["LastDateTime"]).ToString("s"));

            var keyed = (await this.Get("StateSummary('Line1.Mode')?$filter=" + Day28 + "&Option=Split"))["value"];
            // Mode over the day: Auto for 79200 seconds in two stays and Manual for 7200 in one,
            // which together make 24 hours.
            Assert.Equal(new[] { "Auto 79200 2", "Manual 7200 1" }, keyed.Select(m => m["Text"] + " " + m["Total"] + " " + m["Count"]));
            Assert.Equal("Line1.Valve", (string)(await this.Get("StateSummary('Line1.Valve')/FQN?$filter=" + Day28))["value"]);
            // The two Mode values between 07:00 and 11:00, both ends included, are Manual and
            // Auto.
            Assert.Equal(2, (await this.Get("StateSummary('Line1.Mode')/Raw?$filter=DateTime ge 2026-03-28T07:00:00Z and DateTime le 2026-03-28T11:00:00Z"))["value"].Count());
            // Option takes only known words, and "Both" is refused by name with 400.
            Assert.Equal("Invalid Option 'Both'", await this.host.SendAsync("pv", HttpMethod.Get, "StateSummary?Option=Both", null, HttpStatusCode.BadRequest));
        }

        [Fact]
        public async Task SummariesPageByTheirSkipToken()
        {
            // One-minute intervals over 48 hours give 2880 per tag; the end is not an interval of
            // its own, so the count is one less than for cyclic values.
            var first = await this.Get("AnalogSummary?$filter=(FQN eq 'Line1.Flow' or FQN eq 'Line1.Temp') and StartDateTime ge 2026-03-28T00:00:00Z and EndDateTime le 2026-03-30T00:00:00Z&Resolution=60000&$select=FQN");
            Assert.Equal(5000, first["value"].Count());
            var second = await this.Get((string)first["@odata.nextLink"]);
            // Flow's 2880 rows all fit on the first page, so the second page holds only Temp.
            Assert.Equal(new[] { "Line1.Temp" }, TestHost.Fqns(second).Distinct());
            // 5760 − 5000 = 760 rows are left for the second page.
            Assert.Equal(2 * 2880 - 5000, second["value"].Count());
        }

        [Fact]
        public async Task EventSummaryGroupsTheAlarms()
        {
            var bySource = (await this.Get("EventSummary"))["value"];
            // Grouped by source by default; each row gives the alarm count, the total time in
            // milliseconds and the total unacknowledged time.
            Assert.Equal(new[] { "Line1.Flow 3 3240000 1020000", "Line1.Temp 1 3600000 60000", "Line1.Valve 1 900000 1800000" }, bySource.Select(g => g["Value"] + " " + g["Count"] + " " + g["TotalMs"] + " " + g["TotalUnackMs"]));

            // The $filter, $orderby and $top options act on the grouped rows, not on the raw
            // alarms.
            var byPriority = (await this.Get("EventSummary?GroupBy=Priority&$filter=Count gt 1&$orderby=TotalMs desc&$top=1"))["value"];
            Assert.Equal("Priority 1 5400000", byPriority.Single()["GroupBy"] + " " + byPriority.Single()["Value"] + " " + byPriority.Single()["TotalMs"]);
            // Comparing the numeric Count with a string is refused with 400.
            await this.Get("EventSummary?$filter=Count eq 'x'", HttpStatusCode.BadRequest);
        }

        private Task<JToken> Get(string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            return this.host.GetJsonAsync("pv", path, expected);
        }

        private Task<string> Post(string set, string json, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // Posts to the named summary set, so the same helper serves AnalogSummary and
            // StateSummary.
            return this.host.SendAsync("pv", HttpMethod.Post, set, json, expected);
        }
    }
}
