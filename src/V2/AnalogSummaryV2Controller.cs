/*
 * Serves analog summary values for historian tags through OData. Reads come in as a filtered GET,
 * a GET by tag key, or a POST with a query body, and a per-tag GetRaw supplies raw process values.
 * Each entry point checks authorization and builds a query parameter object, either from the
 * request or from a cached skip token. It then asks a user-scoped repository for values and maps
 * the models to entities. Paging state lives in a skip-token cache keyed by an id that the client
 * sees only in encrypted form. Request.Properties carry the license, paging, select and top flags
 * to later stages.
 */
namespace ElleLix.Historian.ODataV2.V2
{
    using ElleLix.Historian.Models;
    using ElleLix.Historian.ODataV2.V2.Entities;
    using ElleLix.Historian.OData;
    using ElleLix.Historian.OData.Helpers;
    using ElleLix.Historian.OData.V1.Entities;
    using ElleLix.Historian.Repositories;
    using ElleLix.Historian.DataModel;
    using ElleLix.Tracing;
    using Microsoft.AspNet.OData;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Extensions;
    using Microsoft.AspNet.OData.Query;
    using Microsoft.AspNet.OData.Routing;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.OData.Edm;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;

    /// <summary>
    /// Implements a controller for summary data
    /// </summary>
    public class AnalogSummaryV2Controller : ODataControllerBase
    {
        /// <summary>
        /// An object shared across threads to be used in sync blocks
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Configure the entity
        /// </summary>
        /// <param name="modelBuilder">OData model builder object</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // Registers the "AnalogSummary" entity set. Its entries are addressed by FQN, and each
            // summary can navigate to a collection of raw process values.
            var analogSummaryEntityConfiguration =
                modelBuilder.EntitySet<Entities.AnalogSummary>("AnalogSummary");

            // The key and the Raw navigation must be declared on the entity type before links are
            // built, because BuildNavigationLink refers to both the "FQN" key and the "Raw"
            // property.
            var entity = analogSummaryEntityConfiguration.EntityType;
            entity.HasKey(summaryValue => summaryValue.FQN);
            entity.HasMany(analogSummary => analogSummary.Raw);

            // Names the navigation properties that get generated links; at present only Raw.
            string[] naviLinkParameter = { "Raw" };

            BuildNavigationLink(analogSummaryEntityConfiguration, "FQN", naviLinkParameter);

            // GetFQN builds its query options on Summary, the base of the Tags summaries, so
            // Summary is in the model, keyed as they are.
            modelBuilder.EntityType<Entities.Summary>().HasKey(summary => summary.FQN);
        }

        /// <summary>
        /// Retreives navigation path
        /// </summary>
        /// <param name="key">key path required to join</param>
        /// <param name="navigationProperty">Navigation path for join</param>
        /// <param name="opts">OData Query option whose encapsulates url, request and query</param>
        /// <returns>Retreives navigation path</returns>
        [EnableQuery(AllowedQueryOptions = Microsoft.AspNet.OData.Query.AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty, ODataQueryOptions opts)
        {
            // Re-targets the incoming query context at ProcessValue, because GetRaw interprets the
            // options against raw values rather than summaries. The model and path are reused from
            // the caller.
            var processValueQueryOptions = new ODataQueryOptions(
                new ODataQueryContext(
                    opts.Context.Model,
                    typeof(Entities.ProcessValue),
                    opts.Context.Path),
                Request);

            opts.Context.Model.ReferencedModels.Where(mod => mod.GetType() == typeof(Entities.ProcessValue));
            // The two {0}/{1} slots are filled per raw value. For example, key "T1", navigation
            // "Raw" and value FQN "T1" give the base URL followed by
            // "/Historian/v1/AnalogSummary('T1')/Raw('T1')".
            string url = GetBaseUrl() + "/Historian/v1/AnalogSummary('{0}')/" + navigationProperty + "('{1}')";
            // Produces one link for each raw value that GetRaw returns. An empty raw result gives
            // an empty link list.
            return (await this.GetRaw(key, processValueQueryOptions)).Select(value => string.Format(url, key, value.FQN));
        }

        /// <summary>
        /// Get method from Oddata called from controller
        /// </summary>
        /// <param name="opts">OData Query option whose encapsulates url, request and query</param>
        /// <returns>List of objects</returns>
        [ProcessQueryable]
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<Entities.AnalogSummary>> Get(ODataQueryOptions opts)
        {
            // The repository call is cancelled after 30,000 ms (30 seconds). The finally block
            // cancels the source again once the request ends either way.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                // Authorization is checked inside the try, so the Unauthorized response also goes
                // through the common exception handler and the timing trace.
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                // An empty expand string later selects the plain return. Any non-empty $expand
                // routes the result through ExpandRawFromSummary.
                string queryExpand = opts.SelectExpand != null
                                         ? opts.SelectExpand.RawExpand
                                         : string.Empty;
                // The client sees only an encrypted cache id. A '+' in an unencoded query string
                // arrives as a space, so spaces are turned back into '+' before decrypting.
                string skipTokenId = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;
                // The same cache instance is used to read the previous page's token and to store
                // or remove the next one.
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();

                SummaryQueryParameter query;
                // Continuation request: the whole query, not just the position, is rebuilt from
                // the cached token. Filters sent with this request are therefore not re-parsed.
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    // If the cache no longer holds the entry, a new id replaces the decrypted one.
                    // Parsing then proceeds with the empty value.
                    string skipToken = cacheService.RetrieveSkipToken(skipTokenId);
                    if (string.IsNullOrEmpty(skipToken))
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    // A null parse result is treated as an altered or unreadable token, and the
                    // request returns an empty array instead of failing.
                    parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSummarySkipToken(skipToken);

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", string.Empty);
                        return new Entities.AnalogSummary[0];
                    }

                    // The parsed token carries the original SummaryQueryParameter under this key.
                    // The "as" cast yields null if the stored object has another type.
                    query = parsedSkipToken["SummaryQueryParam"] as SummaryQueryParameter;
                }
                else
                {
                    // First page with $filter: the filter is turned into a summary query, and any
                    // tag filter is then folded into it.
                    if (opts.Filter != null)
                    {
                        query = ODataV2.QueryHelper.BuildSummaryQuery(
                            this.Request,
                            opts.Filter,
                            opts,
                            null);
                        // Runs after BuildSummaryQuery because it adds to the query object that
                        // call created.
                        ODataV2.QueryHelper.BuildTagFilterQuery(opts, query);
                    }
                    else
                    {
                        // First page without $filter: parameters come from the request itself. A
                        // tag filter is then mandatory, and without one the response is 204 No
                        // Content.
                        query = ODataV2.QueryHelper.SetSummaryQueryParameters(this.Request);

                        if (string.IsNullOrWhiteSpace(query.TagFilter))
                        {
                            throw new HttpResponseException(HttpStatusCode.NoContent);
                        }
                        else
                        {
                            ODataV2.QueryHelper.BuildTagFilterQuery(opts, query);
                            // Only this branch adjusts the query times here. The $filter branch
                            // takes its times from BuildSummaryQuery.
                            QueryTimeHelper.UpdateQueryDateTime(query, false);
                        }
                    }
                }

                // Top and skip are applied to every query, including one restored from a skip
                // token, so the current request's paging options always win.
                query.Top = ODataV2.QueryHelper.PreValidateTop(opts);
                query.Skip = ODataV2.QueryHelper.PreValidateSkip(opts);
                // Copies the remaining user query options onto the query after top and skip are
                // set.
                ODataV2.QueryHelper.SetUserQueryOptions(opts, query);

                // The tag lookup that turns the where clause into an FQN list runs only on a first
                // page. Continuation pages reuse the query stored in the token. A missing tag
                // repository yields an empty result rather than an error.
                if (!string.IsNullOrWhiteSpace(query.WhereClause) &&
                    string.IsNullOrEmpty(skipTokenId))
                {
                    var tagRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
                    if (tagRepository == null)
                    {
                        ElleLixEventSource.Log.Trace("TagRepository is null", string.Empty);
                        return new Entities.AnalogSummary[0];
                    }

                    ODataV2.QueryHelper.GetFqnList(query, tagRepository);
                }

                // A null repository (none available for this user) gives an empty array rather
                // than an error.
                var repository = await RepositoryFactory.GetAnalogSummaryRepositoryAsync(this.User);
                if (repository == null)
                {
                    return new Entities.AnalogSummary[0];
                }

                // The parsed skip token, null on a first page, lets the repository resume where
                // the previous page stopped.
                var summaryResult = await repository.GetValues(
                                              tokenSource.Token,
                                              query,
                                              parsedSkipToken);
                // The Select is lazy. Mapping to entities happens when the result is materialized
                // by ToArray below or inside ExpandRawFromSummary.
                IEnumerable<Entities.AnalogSummary> summaries = summaryResult.AsEnumerable().Select(Entities.AnalogSummary.FromModel);
                // These request properties are read by later response stages. Add throws if a key
                // already exists, so each key is added once per request here.
                this.Request.Properties.Add("LicenseViolation", summaryResult.LicenseViolation);
                this.Request.Properties.Add("EnableTimeBasedPagination", summaryResult.EnableTimeBasedPagination);

                // A non-empty repository token means more pages exist. It is stored under the
                // existing id, or under a new GUID on a first page, and only that id is exposed
                // through the "SkipToken" property.
                if (!string.IsNullOrEmpty(summaryResult.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, summaryResult.SkipToken);
                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    // The last page removes the cached entry, so the id cannot be replayed for
                    // further pages.
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // Both branches materialize to an array, so the lazy mapping runs before the
                // finally block cancels the token.
                return string.IsNullOrEmpty(queryExpand)
                           ? summaries.ToArray()
                           : (await this.ExpandRawFromSummary(summaries, queryExpand, opts)).ToArray();
            }
            catch (Exception e)
            {
                // Every failure, including the HttpResponseException thrown above, is passed
                // through the common handler with this message.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving analog summary values");
            }
            finally
            {
                // Cancelling the source here stops any repository work still tied to the token.
                // The elapsed time is traced on success and on failure.
                tokenSource.Cancel();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("Analog summary values retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// Get method from Oddata called from controller
        /// </summary>
        /// <param name="key">summary key</param>
        /// <param name="opts">OData Query option whose encapsulates url, request and query</param>
        /// <returns>List of objects</returns>
        [EnableQuery(
            AllowedQueryOptions =
                Microsoft.AspNet.OData.Query.AllowedQueryOptions.Filter
              | Microsoft.AspNet.OData.Query.AllowedQueryOptions.Expand
              | Microsoft.AspNet.OData.Query.AllowedQueryOptions.Select
              | Microsoft.AspNet.OData.Query.AllowedQueryOptions.Format
              | Microsoft.AspNet.OData.Query.AllowedQueryOptions.SkipToken,
            AllowedLogicalOperators =
                Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Or
              | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.And
              | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Not
              | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.NotEqual
              | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.GreaterThan
              | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.GreaterThanOrEqual
              | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.LessThan,
            AllowedArithmeticOperators = Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.None,
            MaxNodeCount = 1000)]
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<Entities.AnalogSummary>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            // Same 30-second limit and cleanup pattern as the collection Get; the time is traced
            // in the finally block.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                string queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand
                                                               : string.Empty;
                // The encrypted id is decrypted after restoring '+' characters that arrived as
                // spaces.
                string skipTokenId = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? 
                                        ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")): null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();

                SummaryQueryParameter query;
                // With a valid token the key is ignored, and the query comes entirely from the
                // cached token, as in the collection Get.
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    string skipToken = cacheService.RetrieveSkipToken(skipTokenId);
                    if (string.IsNullOrEmpty(skipToken))
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSummarySkipToken(skipToken);

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", string.Empty);
                        return new Entities.AnalogSummary[0];
                    }

                    query = parsedSkipToken["SummaryQueryParam"] as SummaryQueryParameter;
                }
                else
                {
                    // Pins the result to the key's tag by turning the key into an FQN equality
                    // filter, with the value decoded and escaped for OData.
                    string queryFilter = "FQN eq '" + DecodeKeyValue(key).EscapeODataFilter() + "'";
                    // The user's filter is wrapped in parentheses, so an "or" inside it cannot
                    // widen the FQN condition. For example, key "T1" and filter "A or B" give "FQN
                    // eq 'T1' and (A or B)".
                    var rawValue = opts.Filter == null ? queryFilter : (queryFilter + " and (" + opts.Filter.RawValue + ")");
                    // A new parser is built over the combined text, because the request's own
                    // $filter option holds only the user part.
                    var filter = new FilterQueryOption(rawValue,
                        opts.Context, BuildQueryOptionParser(opts.Context, new Dictionary<string, string>() { { "$filter", rawValue } }));
                    // Unlike the collection Get, no tag-filter step, top/skip or user options are
                    // applied on this path.
                    query = ODataV2.QueryHelper.BuildSummaryQuery(
                        this.Request, filter, opts, null);
                }
                
                // A null repository returns an empty array, which GetFQN turns into NotFound.
                var repository = await RepositoryFactory.GetAnalogSummaryRepositoryAsync(this.User);

                if (repository == null)
                {
                    return new Entities.AnalogSummary[0];
                }

                var summaryResult = await repository.GetValues(
                                              tokenSource.Token,
                                              query,
                                              parsedSkipToken);

                IEnumerable<Entities.AnalogSummary> summaries = summaryResult.AsEnumerable().Select(Entities.AnalogSummary.FromModel);

                // Only the license flag is published here. EnableTimeBasedPagination is set only
                // by the collection Get and Post.
                this.Request.Properties.Add("LicenseViolation", summaryResult.LicenseViolation);
                // Same paging rule as the collection Get: store the next token under the current
                // or a new id, or remove the entry on the last page.
                if (!string.IsNullOrEmpty(summaryResult.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, summaryResult.SkipToken);
                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // Expansion reuses the same options object, so raw values are read within the
                // context of this request.
                return string.IsNullOrEmpty(queryExpand)
                           ? summaries.ToArray()
                           : (await this.ExpandRawFromSummary(summaries, queryExpand, opts)).ToArray();
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving analog summary values");
            }
            finally
            {
                tokenSource.Cancel();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("Analog summary values retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// Queries all analog summary values satisfying the query criteria for the tag list identified in the query. 
        /// </summary>
        /// <param name="dataQueryParameter">Query parameters</param>
        /// <returns>Collection of AnalogSummary objects returned by the query</returns>
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<Entities.AnalogSummary>> Post(
           [FromBody] DataQueryParameter dataQueryParameter)
        {
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // Post has no skip-token input, so each call starts a fresh query from the body.
                var query = ElleLix.Historian.OData.QueryHelper.BuildSummaryQuery(dataQueryParameter);

                // A body tag filter is copied onto the query and turned into a where clause. The
                // options object is built from the request's model, because Post receives no
                // ODataQueryOptions.
                if (!string.IsNullOrWhiteSpace(dataQueryParameter.TagFilter))
                {
                    query.TagFilter = dataQueryParameter.TagFilter;
                    //for backward compatibility build filter out of tag filter
                    ODataV2.QueryHelper.BuildTagFilterQuery(new ODataQueryOptions(
                        new ODataQueryContext(this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(Entities.AnalogSummary),
                    this.Request.ODataProperties().Path), this.Request), query);
                }

                // Resolves the where clause into FQNs through the tag repository. A missing tag
                // repository gives an empty array.
                if (!string.IsNullOrWhiteSpace(query.WhereClause))
                {
                    var tagRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
                    if (tagRepository == null)
                    {
                        ElleLixEventSource.Log.Trace("TagRepository is null", string.Empty);
                        return new Entities.AnalogSummary[0];
                    }

                    ODataV2.QueryHelper.GetFqnList(query, tagRepository);
                }

                var repository = await RepositoryFactory.GetAnalogSummaryRepositoryAsync(this.User);
                if (repository == null)
                {
                    return new Entities.AnalogSummary[0];
                }
                IEnumerable<Entities.AnalogSummary> summaries = null;
                // The "DAILY" match ignores case. The per-range path is used only when the time
                // zone check also succeeds; otherwise a single repository query is made.
                if (!string.IsNullOrWhiteSpace(dataQueryParameter.PredefinedSummary) &&
                   dataQueryParameter.PredefinedSummary.Equals("DAILY", StringComparison.InvariantCultureIgnoreCase) &&
                   TagsV2Controller.IsDSTAvailable(query))
                {
                    // This path returns merged per-range results and sets no license or skip-token
                    // properties.
                    summaries = this.GetAnalogSummaryByDSTValues(query, tokenSource.Token, repository);
                }
                else
                {
                    // Passing null as the token always starts from the first page.
                    var summaryResult = await repository.GetValues(
                                                            tokenSource.Token,
                                                            query,
                                                            null);

                    summaries = summaryResult.AsEnumerable().Select(Entities.AnalogSummary.FromModel);

                    // A new GUID is used each time, because a POST never continues an earlier
                    // cache entry.
                    ISkipTokenCache skipTokenCache = CacheFactory.GetSkipTokenCache();

                    this.Request.Properties.Add("LicenseViolation", summaryResult.LicenseViolation);
                    if (!string.IsNullOrEmpty(summaryResult.SkipToken))
                    {
                        // The client receives this id as the token for the next page.
                        string skipTokenId = Guid.NewGuid().ToString();
                        skipTokenCache.StoreSkipToken(skipTokenId, summaryResult.SkipToken);
                        this.Request.Properties.Add("SkipToken", skipTokenId);

                        // The pagination flag is published only when more pages exist. The
                        // collection Get publishes it on every response.
                        this.Request.Properties.Add("EnableTimeBasedPagination", summaryResult.EnableTimeBasedPagination);
                    }
                }

                // The null check covers the case where neither branch produced a sequence.
                if (summaries == null)
                {
                    return new Entities.AnalogSummary[0];
                }
                else
                {
                    // $select from the body is parsed against AnalogSummary, and the resulting
                    // clause is put on the request. Serialization then applies it as if it had
                    // come from the URL.
                    if (!string.IsNullOrWhiteSpace(dataQueryParameter.Select))
                    {
                        var context = new ODataQueryContext(
                                    this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
                            typeof(Entities.AnalogSummary),
                            this.Request.ODataProperties().Path);
                        // Passes string.Empty as the expand, so only selection is parsed from the
                        // body value.
                        SelectExpandQueryOption selectQueryOption = new SelectExpandQueryOption(
                            dataQueryParameter.Select,
                            string.Empty,
                            context, BuildQueryOptionParser(context, new Dictionary<string, string>() { { "$select", dataQueryParameter.Select } }));
                        this.Request.ODataProperties().SelectExpandClause = selectQueryOption.SelectExpandClause;
                        this.Request.Properties.Add("select", dataQueryParameter.Select);
                    }

                    // Top is stored only as a request property for later stages. It is not set on
                    // the repository query in this method.
                    if (dataQueryParameter.Top.HasValue)
                    {
                        this.Request.Properties.Add("top", dataQueryParameter.Top.Value);
                    }

                    // Materializing here runs the lazy mapping and DST ordering before the finally
                    // block cancels the token.
                    return summaries.ToArray();
                }
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving analog summary values");
            }
            finally
            {
                tokenSource.Cancel();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("Analog summary values retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// Get raw values for a single tag.
        /// </summary>
        /// <param name="key">Primary key (TagIdentifier)</param>
        /// <param name="opts">OData Query option whose encapsulates url, request and query</param>
        /// <returns>readonly collection of values.</returns>
        [ProcessQueryable]
        public async Task<IEnumerable<Entities.ProcessValue>> GetRaw([FromODataUri] string key, ODataQueryOptions opts)
        {
            // Raw reads have the same 30-second limit, and their count and duration are recorded
            // through the performance counter rather than the trace log.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The request is counted before authorization, so rejected calls are counted too.
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();
            try
            {
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();
                // Raw reads accept two token forms after decryption: a cache id, or a raw token
                // text recognized by the "|" character.
                string skipTokenId = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                HistorianQueryParameter query;
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    string skipToken;

                    // Without "|" the value is a cache id. A cache miss swaps in a new GUID and
                    // continues with the empty token text.
                    if (!skipTokenId.Contains("|"))
                    {
                        skipToken = cacheService.RetrieveSkipToken(skipTokenId);
                        if (string.IsNullOrEmpty(skipToken))
                        {
                            skipTokenId = Guid.NewGuid().ToString();
                        }
                    }
                    else
                    {
                        // With "|" the decrypted text is the token itself. Clearing the id means a
                        // following page gets a new GUID, and no entry is looked up or kept under
                        // this text.
                        skipToken = skipTokenId;
                        skipTokenId = null;
                    }

                    // Raw tokens are parsed with ParseSkipToken, not the summary variant, and
                    // carry a HistorianQueryParameter.
                    parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSkipToken(skipToken);

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", string.Empty);
                        return new Entities.ProcessValue[0];
                    }

                    // The "as" cast gives null if the stored object is not a
                    // HistorianQueryParameter.
                    query = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;
                }
                else
                {
                    // Builds the filter as "FQN eq '<key>' and (<user filter>)", as in Get by key.
                    string queryFilter = "FQN eq '" + DecodeKeyValue(key).EscapeODataFilter() + "'";
                    var rawValue = opts.Filter == null ? queryFilter : (queryFilter + " and (" + opts.Filter.RawValue + ")");
                    var filter = new FilterQueryOption(rawValue,
                        opts.Context, BuildQueryOptionParser(opts.Context, new Dictionary<string, string>() { { "$filter", rawValue } }));
                    // BuildQuery reads time and other conditions from the combined filter.
                    query = ODataV2.QueryHelper.BuildQuery(this.Request, filter);
                    // BuildQuery collects every FQN of the joined filter; the values are the key's alone.
                    query.FullyQualifiedTagNames = new[] { DecodeKeyValue(key) };
                }

                // Top, skip and user options are applied to both new and restored queries, so each
                // page follows the current request's paging values.
                query.Top = ODataV2.QueryHelper.PreValidateTop(opts);
                query.Skip = ODataV2.QueryHelper.PreValidateSkip(opts);
                ODataV2.QueryHelper.SetUserQueryOptions(opts, query);

                // Raw values come from the process value repository, separate from the summary
                // repository.
                var repository = await RepositoryFactory.GetProcessValueRepositoryAsync(this.User);

                if (repository == null)
                {
                    // When no repository is available, the result is an empty list rather than an
                    // array.
                    return new List<Entities.ProcessValue>();
                }

                var valueResult = await repository.GetValues(
                                              tokenSource.Token,
                                              query,
                                              parsedSkipToken);

                // $expand=Raw calls this on the summary's request, which already holds both keys.
                this.Request.Properties["LicenseViolation"] = valueResult.LicenseViolation;
                // Stores the next raw page only if the request has no "SkipToken" yet. During
                // $expand the summary's own token, already added, is kept. Otherwise the raw token
                // is stored under a new or the current id.
                if (!string.IsNullOrEmpty(valueResult.SkipToken) && !this.Request.Properties.ContainsKey("SkipToken"))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, valueResult.SkipToken);
                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    // This branch also runs when a raw token exists but the request already holds
                    // a summary token. The current id's entry is then removed.
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // Each value is mapped with the query it came from, so the query's settings are
                // available to FromModel. ToArray materializes the values before the finally block
                // cancels the token.
                return valueResult.AsEnumerable().Select(v => Entities.ProcessValue.FromModel(v, query)).ToArray();
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving process values");
            }
            finally
            {
                tokenSource.Cancel();
                stopWatch.Stop();
                // Records elapsed time whether the call succeeded or threw.
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopWatch.Elapsed);
            }
        }

        /// <summary>
        /// Gets The FQN
        /// </summary>
        /// <param name="key">path key for join summary</param>
        /// <returns>Gets The FQN</returns>
        public async Task<IHttpActionResult> GetFQN([FromODataUri] string key)
        {
            // Options are built for Summary, the type keyed like AnalogSummary in the model, from
            // the current request.
            ODataQueryOptions opts = this.BuildSummaryQueryOptions();
            var summaries = await this.Get(key, opts);
            // A key without summaries in the range is not found.
            var first = summaries.FirstOrDefault();
            if (first == null)
            {
                return this.NotFound();
            }

            return this.Ok(first.FQN);
        }

        /// <summary>
        /// Gets The date and time.
        /// </summary>
        /// <param name="key">path key for join raw</param>
        /// <returns>Gets The date and time.</returns>
        public async Task<IHttpActionResult> GetProcessValueDateTime([FromODataUri] string key)
        {
            // Each GetProcessValue* accessor runs GetRaw with options for the current request. It
            // returns one property of the first value, and First() throws
            // InvalidOperationException when no values come back.
            ODataQueryOptions opts = this.BuildProcessValueQueryOptions();
            var processValues = await this.GetRaw(key, opts);
            // Only the first value's time is returned, even when GetRaw returns many values.
            var dateTime = processValues.First().DateTime;
            return this.Ok(dateTime);
        }

        /// <summary>
        /// Gets The FQN.
        /// </summary>
        /// <param name="key">path key for join raw</param>
        /// <returns>Gets The FQN</returns>
        public async Task<IHttpActionResult> GetProcessValueFQN([FromODataUri] string key)
        {
            ODataQueryOptions opts = this.BuildProcessValueQueryOptions();
            var processValues = await this.GetRaw(key, opts);
            var fqn = processValues.First().FQN;
            return this.Ok(fqn);
        }

        /// <summary>
        /// Gets The opc quality.
        /// </summary>
        /// <param name="key">path key for join raw</param>
        /// <returns>Gets The opc quality</returns>
        public async Task<IHttpActionResult> GetProcessValueOpcQuality([FromODataUri] string key)
        {
            ODataQueryOptions opts = this.BuildProcessValueQueryOptions();
            var processValues = await this.GetRaw(key, opts);
            var opcQuality = processValues.First().OpcQuality;
            return this.Ok(opcQuality);
        }

        /// <summary>
        /// Gets The text.
        /// </summary>
        /// <param name="key">path key for join raw</param>
        /// <returns>Gets The text</returns>
        public async Task<IHttpActionResult> GetProcessValueText([FromODataUri] string key)
        {
            ODataQueryOptions opts = this.BuildProcessValueQueryOptions();
            var processValues = await this.GetRaw(key, opts);
            var processText = processValues.First().Text;
            return this.Ok(processText);
        }

        /// <summary>
        /// Gets The Process Value.
        /// </summary>
        /// <param name="key">path key for join raw</param>
        /// <returns>Gets The Process Value</returns>
        public async Task<IHttpActionResult> GetProcessValueValue([FromODataUri] string key)
        {
            ODataQueryOptions opts = this.BuildProcessValueQueryOptions();
            var processValues = await this.GetRaw(key, opts);
            var value = processValues.First().Value;
            return this.Ok(value);
        }

        /// <summary>
        /// Build raw process value query options
        /// </summary>
        /// <returns>Return Odata query option</returns>
        private ODataQueryOptions BuildProcessValueQueryOptions()
        {
            // Builds options from the request container's model and the request path.
            // GetRequiredService throws if no IEdmModel is registered.
            return new ODataQueryOptions(
                new ODataQueryContext(
            this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
                    typeof(Entities.ProcessValue),
                    this.Request.ODataProperties().Path),
                this.Request);
        }

        /// <summary>
        /// Build summary query options
        /// </summary>
        /// <returns>Return Odata query option</returns>
        private ODataQueryOptions BuildSummaryQueryOptions()
        {
            // Same as BuildProcessValueQueryOptions but typed to Summary. Summary must be in the
            // model, as ConfigureEntity arranges.
            return new ODataQueryOptions(
                new ODataQueryContext(
            this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
            typeof(Entities.Summary),
            this.Request.ODataProperties().Path),
                this.Request);
        }

        /// <summary>
        /// Gets the analog summary based on DST values.
        /// </summary>
        /// <param name="query">Represents the summary query</param>
        /// <param name="token">Represents the cancellation token</param>
        /// <param name="analogSummaryRepository">Represents the analog summary repository object</param>
        /// <returns>Returns analog summary values.</returns>
        private IEnumerable<Entities.AnalogSummary> GetAnalogSummaryByDSTValues(SummaryQueryParameter query, CancellationToken token, IAnalogSummaryRepository analogSummaryRepository)
        {
            // The query's time zone selects the helper, which splits the requested period into
            // ranges.
            TimeZoneHelper timeZoneHelper = new TimeZoneHelper(TimeZoneHelper.GetTimeZoneName(query.TimeZone));
            // Each range is a tuple of start time, end time and resolution, and each range becomes
            // its own repository query.
            var ranges = timeZoneHelper.ConvertToRanges(query);
            var resultSummaries = new List<Entities.AnalogSummary>();
           
            // Runs once per range, possibly on several threads at the same time.
            Action<Tuple<DateTime, DateTime, double>> taskItem = (queryRange) =>
            {
                // Each range works on its own clone, so parallel iterations never change the
                // shared query.
                SummaryQueryParameter rangeQuery = (SummaryQueryParameter)query.Clone();
                rangeQuery.StartTime = queryRange.Item1;
                rangeQuery.EndTime = queryRange.Item2;
                rangeQuery.Resolution = queryRange.Item3;
                // Timeout 0 is set on every range query; the shared cancellation token still
                // applies.
                rangeQuery.QueryTimeout = 0;

                // Parallel.ForEach bodies are synchronous, so the call is run and waited on here.
                var summaryResult = Task.Run(() => analogSummaryRepository.GetValues(
                                                             token,
                                                             rangeQuery,
                                                             null)).GetAwaiter().GetResult();

                // The lazy Select is only run inside AddRange, under the lock.
                var summaries = summaryResult.Select(Entities.AnalogSummary.FromModel);

                // List<T> is not safe for concurrent writes, so appends from parallel ranges are
                // serialized on the instance's lock object.
                lock (this.syncObject)
                {
                    resultSummaries.AddRange(summaries);
                }
            };

            // At most five ranges query the repository at once. ForEach returns only after all
            // ranges finish or one throws.
            Parallel.ForEach(ranges, new ParallelOptions { MaxDegreeOfParallelism = 5 }, taskItem);

            // Ranges finish in any order, so the merged results are sorted by start time. The sort
            // runs lazily when the caller enumerates.
            return resultSummaries.OrderBy(summary => summary.StartDateTime);
        }

        /// <summary>
        /// Expand raw from page buffer values
        /// </summary>
        /// <param name="result">Summary collection object</param>
        /// <param name="expand">expand string </param>
        /// <param name="opts">OData Query option object</param>
        /// <returns>Returns Analog Summary collection</returns>
        private async Task<IEnumerable<Entities.AnalogSummary>> ExpandRawFromSummary(IEnumerable<Entities.AnalogSummary> result, string expand, ODataQueryOptions opts)
        {
            // Maps each FQN to its raw values, so a tag with several summary rows is queried only
            // once.
            Dictionary<string, IEnumerable<Entities.ProcessValue>> dictRaw = new Dictionary<string, IEnumerable<Entities.ProcessValue>>();
            // One options object for the request is shared by all the GetRaw calls below.
            var options = new ODataQueryOptions(opts.Context, this.Request);
            foreach (var summary in result)
            {
                // Raw is fetched once per FQN, in order, and shared by that tag's summaries.
                if (expand.Contains("Raw") && !dictRaw.ContainsKey(summary.FQN))
                {
                    dictRaw.Add(summary.FQN, await this.GetRaw(summary.FQN, options));
                }
            }

            // Copies every summary into a new entity with its tag's raw values attached. Tags with
            // no fetched raw values get an empty list instead of null.
            var summaryCollection = result.Select((summary) => new Entities.AnalogSummary
            {
                FQN = summary.FQN,
                Raw = dictRaw.ContainsKey(summary.FQN) ? dictRaw[summary.FQN] : new List<Entities.ProcessValue>(),
                StartDateTime = summary.StartDateTime,
                EndDateTime = summary.EndDateTime,
                OpcQuality = summary.OpcQuality,
                PercentGood = summary.PercentGood,
                Average = summary.Average,
                Count = summary.Count,
                First = summary.First,
                FirstDateTime = summary.FirstDateTime,
                Last = summary.Last,
                LastDateTime = summary.LastDateTime,
                Integral = summary.Integral,
                MaxDateTime = summary.MaxDateTime,
                Maximum = summary.Maximum,
                MinDateTime = summary.MinDateTime,
                Minimum = summary.Minimum,
                StdDev = summary.StdDev,
            });

            // The projection is lazy. The caller's ToArray builds the copies, using the dictionary
            // filled above.
            return summaryCollection;
        }
    }
}
