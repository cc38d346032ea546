/*
 * Exercises SystemDetector relations and TagExtendedProperties through a test host loaded from
 * search.json. It also unit-tests how SystemDetectorQueryBuilder turns an OData filter into a
 * where clause, and calls TagExtendedPropertyValidator directly on HttpActionContext arguments.
 * Each test class gets one host from its xUnit class fixture and shares it across all its tests,
 * so a write made by one test stays visible to later tests of that class. Validator results are
 * compared in order through AssertMessages, which matches each expected fragment as a substring of
 * the returned message.
 */
namespace ElleLix.Historian.ODataV2.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Http.Controllers;
    using ElleLix.Historian.Models.SystemDetectorManagement;
    using ElleLix.Historian.ODataV2.Helpers;
    using ElleLix.Historian.ODataV2.ModelValidators;
    using ElleLix.Historian.ODataV2.V2.Entities.SystemDetector;
    using Microsoft.AspNet.OData;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Query;
    using Microsoft.OData.Edm;
    using Microsoft.OData.UriParser;
    using Newtonsoft.Json.Linq;
    using Xunit;
    using TagExtendedProperty = ElleLix.Historian.ODataV2.V2.Entities.TagExtendedProperty;

    /// <summary>
    /// SystemDetector and TagExtendedProperties on tests/data/search.json, the where clauses of
    /// SystemDetectorQueryBuilder and the rules of TagExtendedPropertyValidator.
    /// </summary>
    public class SystemDetectorTests : IClassFixture<SystemDetectorTests.Fixture>
    {
        /// <summary>
        /// Taken from the class fixture, so this host and the data it holds are the same object for
        /// every test in the class.
        /// </summary>
        private readonly TestHost host;

        /// <summary>
        /// xUnit builds the fixture once per test class and passes that same instance to each
        /// test's constructor.
        /// </summary>
        public SystemDetectorTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task SystemDetectorFiltersAndUpsertsRelations()
        {
            // The query builder tests below show that and/or come out flat in source order, and
            // this read pins that result against the data: exactly one relation matches,
            // Plant2.Tank.Level.
            var strong = await this.host.GetJsonAsync("contoso", "SystemDetector?$filter=FQN eq 'x' or Score gt 0.5 and RelatedFQN ne 'Plant1.Boiler.Temperature'");
            Assert.Equal("Plant2.Tank.Level", (string)Assert.Single(strong["value"])["FQN"]);

            // Two relations in one body: one for a tag that already has a relation, and one for a
            // new pair.
            var body = "{\"value\":[{\"FQN\":\"Plant2.Tank.Level\",\"RelatedFQN\":\"Plant1.Pump.Running\",\"Score\":0.2},{\"FQN\":\"A\",\"RelatedFQN\":\"B\",\"Score\":1}]}";
            // A successful post answers 201 and echoes the posted JSON unchanged.
            Assert.Equal(body, await this.host.SendAsync("contoso", HttpMethod.Post, "SystemDetector", body, HttpStatusCode.Created));
            // The read-back has exactly two rows, with the new score 0.2 for Plant2.Tank.Level. So
            // posting for an FQN that already had a relation leaves one row with the new score
            // rather than adding a second; the entity set is keyed on FQN alone, as in the model
            // built below.
            var tank = await this.host.GetJsonAsync("contoso", "SystemDetector?$filter=FQN eq 'Plant2.Tank.Level' or FQN eq 'A'");
            Assert.Equal(new[] { 0.2, 1.0 }, tank["value"].Select(r => (double)r["Score"]));
            // An empty value list is refused with 400 instead of being accepted as a no-op.
            await this.host.SendAsync("contoso", HttpMethod.Post, "SystemDetector", "{\"value\":[]}", HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task TagExtendedPropertiesAreListedReadWrittenAndDeleted()
        {
            // Rows come back ordered by FQN, and both conditions must hold.
            var list = await this.host.GetJsonAsync("contoso", "TagExtendedProperties?$filter=PropertyName eq 'Area' and Text eq 'North'");
            Assert.Equal(new[] { "Plant1.Boiler.Pressure", "Plant1.Boiler.Temperature" }, TestHost.Fqns(list));
            // A filter on Text with no PropertyName is refused with 400, so a listing must name
            // the property.
            await this.host.GetJsonAsync("contoso", "TagExtendedProperties?$filter=Text eq 'North'", HttpStatusCode.BadRequest);
            // Read by the compound key; the number of the property is returned in Value.
            var level = await this.host.GetJsonAsync("contoso", "TagExtendedProperties(FQN='Plant1.Boiler.Pressure',PropertyName='Level')");
            Assert.Equal(2.0, (double)level["Value"]);
            // A known tag with an unknown property name is 404, not an empty body.
            await this.host.GetJsonAsync("contoso", "TagExtendedProperties(FQN='Plant1.Boiler.Pressure',PropertyName='Nope')", HttpStatusCode.NotFound);

            const string Key = "TagExtendedProperties(FQN='Plant2.Tank.Level',PropertyName='Owner2')";
            await this.host.SendAsync("contoso", HttpMethod.Post, "TagExtendedProperties", "{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"Owner2\",\"Text\":\"Ops\",\"Type\":\"String\"}", HttpStatusCode.Created);
            // The body's FQN "Other" is ignored: the answer keeps the FQN from the key, so a PUT
            // cannot move a property to another tag.
            var put = JObject.Parse(await this.host.SendAsync("contoso", HttpMethod.Put, Key, "{\"FQN\":\"Other\",\"Text\":\"Maint\"}", HttpStatusCode.OK));
            Assert.Equal("Plant2.Tank.Level", (string)put["FQN"]);
            Assert.Equal("Maint", (string)(await this.host.GetJsonAsync("contoso", Key))["Text"]);
            // Deleting answers 200, and the follow-up read proves the row is gone.
            await this.host.SendAsync("contoso", HttpMethod.Delete, Key, null, HttpStatusCode.OK);
            await this.host.GetJsonAsync("contoso", Key, HttpStatusCode.NotFound);

            // A location set by its Value alone has no Text to show as "/".
            await this.host.SendAsync("contoso", HttpMethod.Post, "TagExtendedProperties", "{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"location\",\"Value\":3,\"Type\":\"String\"}", HttpStatusCode.Created);
            // A PropertyName that starts with a digit is refused with 400, and the message names
            // the field.
            var text = await this.host.SendAsync("contoso", HttpMethod.Post, "TagExtendedProperties", "{\"FQN\":\"Plant2.Tank.Level\",\"PropertyName\":\"1st\",\"Text\":\"a\",\"Type\":\"String\"}", HttpStatusCode.BadRequest);
            Assert.Contains("The PropertyName is invalid.", text);
        }

        /// <summary>
        /// The thread culture is switched to de-DE inside the test, whose decimal separator is a
        /// comma. Expected texts such as 0.5 therefore prove that numbers are written culture-free.
        /// OData's doubled quote becomes \' and a backslash is doubled. A string that looks numeric
        /// stays quoted. eq null and ne null become IS NULL and IS NOT NULL. and/or keep source
        /// order without regrouping. A parenthesised group survives only where its operator differs
        /// from the one around it: an and-group inside and is flattened, while an or-group inside
        /// and keeps its brackets.
        /// </summary>
        [Theory]
        [InlineData("FQN eq 'abc'", "(c['FQN'] = 'abc')")]
        [InlineData("Score gt 0.5", "(c['Score'] > 0.5)")]
        [InlineData("Score le 1", "(c['Score'] <= 1)")]
        [InlineData("FQN eq 'it''s \\ here'", "(c['FQN'] = 'it\\'s \\\\ here')")]
        [InlineData("FQN eq '5'", "(c['FQN'] = '5')")]
        [InlineData("FQN eq null", "(c['FQN'] IS NULL)")]
        [InlineData("RelatedFQN ne null", "(c['RelatedFQN'] IS NOT NULL)")]
        [InlineData("FQN eq 'a' and Score ge 1 or RelatedFQN ne 'b'", "(c['FQN'] = 'a') And (c['Score'] >= 1) Or (c['RelatedFQN'] != 'b')")]
        [InlineData("FQN lt 'b' and (Score gt 0.1 and Score lt 0.9)", "(c['FQN'] < 'b') And (c['Score'] > 0.1) And (c['Score'] < 0.9)")]
        [InlineData("FQN eq 'x' or Score gt 0.5 and RelatedFQN ne 'y'", "(c['FQN'] = 'x') Or (c['Score'] > 0.5) And (c['RelatedFQN'] != 'y')")]
        [InlineData("FQN eq 'a' or FQN eq 'b' and Score gt 0.5", "(c['FQN'] = 'a') Or (c['FQN'] = 'b') And (c['Score'] > 0.5)")]
        [InlineData("Score gt 0.5 and (FQN eq 'a' or FQN eq 'b')", "(c['Score'] > 0.5) And ((c['FQN'] = 'a') Or (c['FQN'] = 'b'))")]
        [InlineData("contains(FQN,'a') eq true", "CONTAINS(c['$FQN_Normalized'], 'a') = true")]
        public void TheQueryBuilderTurnsAFilterIntoAWhereClause(string filter, string expected)
        {
            var builder = new ODataConventionModelBuilder();
            // FQN is the only key, matching the upsert seen in the relation test.
            builder.EntitySet<SystemDetectorEntity>("SystemDetector").EntityType.HasKey(e => e.FQN);
            var model = builder.GetEdmModel();
            var set = model.EntityContainer.FindEntitySet("SystemDetector");
            // The parser needs the model, the entity type and the set, so the filter text is bound
            // against the same EDM model the FilterQueryOption uses.
            var parser = new ODataQueryOptionParser(model, set.EntityType(), set, new Dictionary<string, string> { { "$filter", filter } });
            var parameters = new SystemDetectorParameters();
            var culture = CultureInfo.CurrentCulture;
            // The original culture is kept in culture and put back right after the build, so later
            // tests on the thread are not left in de-DE.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            SystemDetectorQueryBuilder.BuildWhereClause(new FilterQueryOption(filter, new ODataQueryContext(model, typeof(SystemDetectorEntity), null), parser), parameters);
            CultureInfo.CurrentCulture = culture;
            Assert.Equal(expected, parameters.WhereClause);
        }

        /// <summary>
        /// The arguments are fqn, name, text, value, type and the expected fragments joined by |,
        /// with an empty string meaning no errors. The second row shows all four messages in their
        /// fixed order: FQN, PropertyName, Type, then Text/Value. The fourth row shows that
        /// lowercase "string" is an accepted type, and that a 51-character name breaks the
        /// 50-character limit. The last row shows that a Location given only by a Value passes,
        /// while one with an empty path segment does not.
        /// </summary>
        [Theory]
        [InlineData("T", "Name", "a", null, "String", "")]
        [InlineData("", "1st", null, null, "Nope", "FQN field is required|PropertyName is invalid|Invalid Property Type|Both Text and Value cannot be null")]
        [InlineData("T", "Name", null, null, null, "Type of Property cannot be null|Both Text and Value cannot be null")]
        [InlineData("T", "abcdefghijabcdefghijabcdefghijabcdefghijabcdefghijK", " a", null, "string", "cannot have more than 50 characters|leading or trailing whitespace")]
        [InlineData("T", "Alias", "x[1]", null, "String", "Alias can't have '[' and ']' characters")]
        [InlineData("T", "Location", "a/ /b", null, "String", "SecurityScope/location cannot have empty")]
        [InlineData("T", "Location", null, 3.0, "Double", "")]
        public void TheValidatorChecksAPostedProperty(string fqn, string name, string text, double? value, string type, string expected)
        {
            var context = new HttpActionContext();
            // The validator reads the posted entity from the action argument named
            // tagExtendedProperty, so the key must match exactly.
            context.ActionArguments["tagExtendedProperty"] = new TagExtendedProperty { FQN = fqn, PropertyName = name, Text = text, Value = value, Type = type };
            AssertMessages(expected, new TagExtendedPropertyValidator().PostValidate(context));
        }

        [Fact]
        public void TheValidatorChecksTheKeysOfAPutAndAGet()
        {
            var context = new HttpActionContext();
            // A blank FQN is reported as required, while a null PropertyName gets the different
            // "field is null" text.
            context.ActionArguments["keyFqn"] = " ";
            context.ActionArguments["keyPropertyName"] = null;
            AssertMessages("FQN field is required|PropertyName field is null", new TagExtendedPropertyValidator().GetValidate(context));

            // A null FQN key gives "FQN field is null", unlike the blank key above. The property's
            // name for the PUT comes from keyPropertyName.
            context.ActionArguments["keyFqn"] = null;
            context.ActionArguments["keyPropertyName"] = "Location";
            // The body's PropertyName "Other" differs from the key and draws no error. The 513
            // characters are one over the 512 limit on Text.
            context.ActionArguments["tagExtendedProperty"] = new TagExtendedProperty { PropertyName = "Other", Text = new string('x', 513) };
            AssertMessages("FQN field is null|Text cannot have more than 512 characters", new TagExtendedPropertyValidator().PutValidate(context));

            // This body names no PropertyName, so the empty-segment check on "a//b" can only come
            // from the Location key.
            context.ActionArguments["tagExtendedProperty"] = new TagExtendedProperty { Text = "a//b" };
            AssertMessages("FQN field is null|SecurityScope/location cannot have empty", new TagExtendedPropertyValidator().PutValidate(context));
        }

        /// <summary>
        /// Checks the count first, listing the actual messages in the failure text. It then pairs
        /// expected and actual messages by position, so both order and content matter.
        /// </summary>
        private static void AssertMessages(string expected, IEnumerable<EntityValidationResponse> errors)
        {
            // An empty expected string is turned into no parts at all, because splitting it would
            // give one empty fragment that Contains would match against any message.
            var parts = expected.Length == 0 ? new string[0] : expected.Split('|');
            var messages = errors.Select(e => e.ErrorMessage).ToList();
            Assert.True(parts.Length == messages.Count, string.Join(" / ", messages));
            Assert.All(parts.Zip(messages, Tuple.Create), p => Assert.Contains(p.Item1, p.Item2));
        }

        /// <summary>
        /// Loads search.json into the host that the SystemDetector and TagExtendedProperties tests
        /// share.
        /// </summary>
        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(new TestHost("search.json"))
            {
            }
        }
    }

    /// <summary>
    /// SystemParameters, which on-premise callers read with their Windows identity.
    /// </summary>
    public class SystemParametersTests : IClassFixture<SystemParametersTests.Fixture>
    {
        /// <summary>
        /// The fixture's host, shared by the tests of this class.
        /// </summary>
        private readonly TestHost host;

        public SystemParametersTests(Fixture fixture)
        {
            this.host = fixture.Host;
        }

        [Fact]
        public async Task SystemParametersAreListedAndReadByName()
        {
            // Names come back sorted, AllowOriginals first, whatever order the filter lists them
            // in.
            var two = await this.host.GetJsonAsync(null, "SystemParameters?$filter=Name eq 'HistoryDuration' or Name eq 'AllowOriginals'");
            Assert.Equal(new[] { "AllowOriginals", "HistoryDuration" }, two["value"].Select(p => (string)p["Name"]));
            // Skipping one and taking one yields HistoryDuration, so it is second in that sorted
            // order.
            var second = await this.host.GetJsonAsync(null, "SystemParameters?$skip=1&$top=1");
            Assert.Equal("HistoryDuration", (string)Assert.Single(second["value"])["Name"]);
            // A single parameter is read by name, and its Value is a string even when it looks
            // numeric.
            Assert.Equal("30", (string)(await this.host.GetJsonAsync(null, "SystemParameters('HistoryDuration')"))["Value"]);
            await this.host.GetJsonAsync(null, "SystemParameters('Nope')", HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Built on the same search.json, but with TestHost's second argument set. Requests in this
        /// class pass no tenant.
        /// </summary>
        public sealed class Fixture : HostFixture
        {
            public Fixture() : base(new TestHost("search.json", true))
            {
            }
        }
    }
}
