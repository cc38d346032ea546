/*
 * Serves an OData Tags entity set over ASP.NET Web API. It covers tag listing and lookup,
 * single-property reads, raw and summary navigation reads, bulk query, delete and edit through
 * POST, and the entity-model registration done by ConfigureEntity. Reading endpoints check
 * authorization first and get a repository for the current User from RepositoryFactory;
 * tag-repository reads run between ImpersonateUser and an UndoImpersonateUser in finally. Paging
 * and license state go back through Request.Properties under "SkipToken", "LicenseViolation" and
 * "EnableTimeBasedPagination". Raw and summary reads put an FQN filter in front of the caller's
 * filter, and $expand is served by calling those same endpoints once per distinct FQN.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using ElleLix.Historian.ODataV2.Properties;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.Models;
using ElleLix.Historian.ODataV2.Helpers;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;

using ElleLix.Tracing;

using Tag = ElleLix.Historian.ODataV2.V2.Entities.Tag;
using ProcessValue = ElleLix.Historian.ODataV2.V2.Entities.ProcessValue;
using Summary = ElleLix.Historian.ODataV2.V2.Entities.Summary;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// Web API builds a new controller for each request, so the tags field and syncObject belong to
    /// one request; GetDSTValues is the only place where this controller's own work runs
    /// concurrently.
    /// </summary>
    public class TagsV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Keys that the bulk-edit conversions put in each result Tag's ExtendedProperties.
        /// GetResponseStatus groups on BulkStatusCode, and BulkTagsEdit lists both keys in the
        /// $select it forces on the response.
        /// </summary>
        private const string BulkStatusCode = "_StatusCode";
        private const string BulkErrorMessage = "_ErrorMessage";
        /// <summary>
        /// Status 207, which GetResponseStatus returns when the bulk-edit entries carry more than
        /// one distinct status code.
        /// </summary>
        private const HttpStatusCode HttpStatusCodeMultiStatus = (HttpStatusCode)207;
        /// <summary>
        /// Set by the collection Get to the repository's whole result list before any in-memory
        /// paging; it is read only within that call.
        /// </summary>
        private List<Models.Tag> tags;

        /// <summary>
        /// Registers the "Tags" set, keyed by FQN, with four navigation collections and their
        /// links, then registers the daily, hourly and minutely summary sets. It has to run on the
        /// model builder before the model is built.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            EntitySetConfiguration<Tag> tagsEntitySetConfiguration = modelBuilder.EntitySet<Tag>("Tags");
            EntityTypeConfiguration<Tag> tagsEntityConfiguration = tagsEntitySetConfiguration.EntityType;

            tagsEntityConfiguration.HasKey(t => t.FQN);
            tagsEntityConfiguration.HasMany(t => t.Raw);
            tagsEntityConfiguration.HasMany(t => t.Minutely);
            tagsEntityConfiguration.HasMany(t => t.Hourly);
            tagsEntityConfiguration.HasMany(t => t.Daily);

            // The four names match the HasMany collections declared above; BuildNavigationLink
            // receives them together with the key property name.
            string[] navigationLinkArray = { "Raw", "Minutely", "Hourly", "Daily" };
            BuildNavigationLink(tagsEntitySetConfiguration, "FQN", navigationLinkArray);

            ConfigureDailySummaryEntity(modelBuilder);

            ConfigureHourlySummaryEntity(modelBuilder);

            ConfigureMinutelySummaryEntity(modelBuilder);
        }

        /// <summary>
        /// Lists tags for the OData query: $top is capped, $skip and the skip token are read, and a
        /// TagRepositoryRequest carrying the raw filter and select goes to the repository. The rows
        /// are then paged in memory in one of three ways. A continuation token is published in
        /// Request.Properties when rows were returned, and $expand then fills each tag's navigation
        /// collections. A null repository gives an empty list rather than the 404 of the keyed Get.
        /// </summary>
        [ProcessQueryable]
        public async Task<IEnumerable<Tag>> Get(ODataQueryOptions opts)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var tagRepository = await GetTagRepository();
            try
            {
                if (tagRepository == null)
                {
                    return new Tag[0];
                }

                // $top is capped at 500, so $top=2000 becomes 500 and $top=50 stays 50. The
                // in-memory Take below uses the capped value.
                int top = QueryHelper.PreValidateTop(opts);
                top = (top > 500) ? 500 : top;

                int skip = QueryHelper.PreValidateSkip(opts);

                string expand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;

                // Spaces are turned back into '+' before Decrypt, because query-string decoding
                // reads a '+' as a space. An absent or blank token leaves SkipToken null.
                string skipToken = !String.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;


                // Impersonation starts only here, after the options are read, and lasts through
                // the repository call and the expansion; the finally block undoes it.
                ImpersonateUser();

                var tagRequest = new TagRepositoryRequest
                {
                    Filter = opts.Filter?.RawValue,
                    SkipToken = skipToken,
                    Top = top,
                    Skip = skip,
                    IncludeExtendedProperties = true,
                    SelectClause = opts.SelectExpand != null ? opts.SelectExpand.RawSelect : string.Empty
                };

                // BuildWhereClause gets the parsed filter together with tagRequest, so it has to
                // run after the request object exists and before GetAllTags reads it.
                TagQueryBuilder.BuildWhereClause(opts.Filter, tagRequest);

                // Any $count option, true or false, sets Count, and a counted request skips the
                // in-memory paging below.
                if (opts.Count != null)
                {
                    tagRequest.Count = true;
                }

                var result = tagRepository.GetAllTags(tagRequest);

                // The result is copied to a list once. Each branch below pages a snapshot of it,
                // and finalResult stays a lazy query that is evaluated again by Any, by
                // LastOrDefault and by the caller.
                tags = result.ToList();

                IEnumerable<Tag> finalResult;

                // With Count every row is kept. On premise only the first top rows are kept, and
                // skip reaches only the repository request. Otherwise skip and top are applied
                // here: top=10, skip=20 and 40 returned rows give Take(30).Skip(20), which is rows
                // 21 to 30.
                if (tagRequest.Count)
                {
                    finalResult = tags.ToArray().Select(Tag.FromModel);
                }
                else if (IsOnPremise)
                {
                    finalResult = tags.ToArray().Take(top).Select(Tag.FromModel);
                }
                else
                {
                    finalResult = tags.ToArray().Take(top + skip).Skip(skip).Select(Tag.FromModel);
                }

                if (finalResult.Any())
                {
                    // A token from the repository wins. Without one, and only off premise, the FQN
                    // of the last row returned becomes the next token; with no rows nothing is
                    // published.
                    if (result != null && !string.IsNullOrEmpty(result.SkipToken))
                    {
                        Request.Properties.Add("SkipToken", result.SkipToken);
                    }
                    else if(!IsOnPremise)
                    {
                        Request.Properties.Add("SkipToken", finalResult.LastOrDefault().FQN);
                    }
                }

                // Without $expand the lazy result is returned as it is; otherwise
                // ExpandTagsSummary builds new Tag objects with their navigation collections
                // filled.
                if (string.IsNullOrEmpty(expand))
                {
                    return finalResult;
                }

                return await ExpandTagsSummary(finalResult, expand, opts);
            }
            catch (Exception ex)
            {
                // Every exception, including the HttpResponseException paths, goes through
                // CommonExceptionHandler with this message, and what that returns is thrown.
                throw ex.CommonExceptionHandler("Error retrieving tags");
            }
            finally
            {
                UndoImpersonateUser();
                // This runs on success and on failure, so the recorded retrieval time also covers
                // failed and empty requests.
                HistorianPerformanceCounter.RecordTagRetrievalTime(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Returns one tag by FQN, wrapped in a one-element array. A null repository or an unknown
        /// FQN gives 404. The lookup passes true as its second argument here, whereas the
        /// single-property reads pass !IsOnPremise.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format)]
        public async Task<IEnumerable<Tag>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {
                var tagRepository = await GetTagRepository();
                if (tagRepository == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), true);
                if (tag == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                string expand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                if (string.IsNullOrEmpty(expand))
                {
                    return new[] { Tag.FromModel(tag) };
                }

                return await ExpandTagsSummary(new[] { Tag.FromModel(tag) }, expand, opts);
            }
            catch (Exception ex)
            {
                throw ex.CommonExceptionHandler("Error retrieving tags");
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Deletes one tag by wrapping its decoded key in a one-FQN bulk delete, so single and bulk
        /// deletes share BulkDelete and its response handling. The time taken is traced in finally,
        /// whatever the outcome.
        /// </summary>
        public async Task<IHttpActionResult> Delete([FromODataUri] string key)
        {
            CancellationTokenSource apiTimeoutCtsSource = new CancellationTokenSource();
            apiTimeoutCtsSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await BulkDelete(new TagPostParameter()
                {
                    Delete = new TagMetadataQueryParameter()
                    {
                        FQN = new List<string>() { DecodeKeyValue(key) }
                    }
                });
            }
            catch (Exception ex)
            {
                throw ex.CommonExceptionHandler("Deleting tag failed, fqn: " + key);
            }
            finally
            {
                apiTimeoutCtsSource.Cancel();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Deleting Tag by key took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        /// <summary>
        /// Returns the raw process values of one tag. The first page builds its query from an
        /// FQN-prefixed filter; later pages get the whole query back from a cached or inline skip
        /// token. $top is capped at 500 and the repository is called with a token that cancels
        /// after 30 seconds. A new continuation is stored in the skip-token cache under an id
        /// published in Request.Properties.
        /// </summary>
        [ProcessQueryable]
        public async Task<IEnumerable<ProcessValue>> GetRaw([FromODataUri] string key, ODataQueryOptions opts)
        {
            HistorianQueryParameter query;
            CancellationTokenSource apiTimeoutCtsSource = new CancellationTokenSource();
            apiTimeoutCtsSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // The client's token decrypts either to an encoded token containing '|' or to a
                // cache id. An id is looked up in the cache, and when the lookup comes back empty,
                // that empty value is still what reaches ParseSkipToken below.
                Dictionary<string, object> parsedSkipToken = null;
                var cacheService = CacheFactory.GetSkipTokenCache();
                var skipTokenId = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;

                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    var skipTokenEncoded = skipTokenId;
                    // A '|' marks a token carried inline, which is parsed directly. Clearing the
                    // id means a fresh GUID is made if another page follows.
                    if (!skipTokenId.Contains("|"))
                    {
                        skipTokenEncoded = cacheService.RetrieveSkipToken(skipTokenId);
                        if (string.IsNullOrEmpty(skipTokenEncoded))
                        {
                            // unknown or expired skip id, use a new one
                            skipTokenId = Guid.NewGuid().ToString();
                        }
                    }
                    else
                    {
                        skipTokenId = null; // clear the id for future check
                    }

                    // A null parse ends the request with no values and no cache change. A parsed
                    // token supplies the query object and is also handed to GetValues.
                    parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSkipToken(skipTokenEncoded);
                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered");
                        //cache token has been tampered
                        return new ProcessValue[0];
                    }

                    // Because the query comes from the token, a later page keeps the first page's
                    // filter and tag; only $top and $skip from the current request are applied
                    // over it below.
                    query = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;
                }
                else
                {
                    // The tag key is always ANDed in front of the caller's filter, which is kept in
                    // parentheses so that an 'or' in it cannot widen the query to other tags. The
                    // builder gathers the FQNs of every branch, so the query is then held to the
                    // key's tag. The key is escaped so that quotes inside an FQN cannot close the
                    // literal.
                    string fqnFilter = $"FQN eq '{DecodeKeyValue(key).EscapeODataFilter()}'";
                    string filter = opts.Filter == null ? fqnFilter : $"{fqnFilter} and ({opts.Filter.RawValue})";
                    var filterParser = BuildQueryOptionParser(opts.Context, new Dictionary<string, string>
                    {
                        {"$filter", filter }
                    });

                    var filterOpts = new FilterQueryOption(filter, opts.Context, filterParser);

                    query = QueryHelper.BuildQuery(Request, filterOpts);
                    query.FullyQualifiedTagNames = new[] { DecodeKeyValue(key) };
                }

                // This is the same 500 cap as the tag list, and it is set on the query even when
                // the query came from a skip token.
                int top = QueryHelper.PreValidateTop(opts);
                top = (top > 500) ? 500 : top;

                int skip = QueryHelper.PreValidateSkip(opts);
                query.Top = top;
                query.Skip = skip;

                QueryHelper.SetUserQueryOptions(opts, query);

                // A null repository returns an empty list after the token has been read; the cache
                // is left unchanged on that path.
                IProcessValueRepository processValueRepository = await RepositoryFactory.GetProcessValueRepositoryAsync(User);
                if (processValueRepository == null)
                {
                    return new List<ProcessValue>();
                }

                var result = await processValueRepository.GetValues(apiTimeoutCtsSource.Token, query, parsedSkipToken);

                // Only the first call in a request sets LicenseViolation; a later raw or summary
                // call during expansion leaves the first value in place.
                if (!Request.Properties.ContainsKey("LicenseViolation"))
                {
                    Request.Properties.Add("LicenseViolation", result.LicenseViolation);
                }

                // A continuation is published only if none is already in Request.Properties. The
                // incoming id is reused, or else a new GUID is made, and the cache maps that id to
                // the repository's token. For example, page one stores id G with token T1; when
                // the next request's token resolves to G, it finds T1, and if a T2 follows, G now
                // maps to T2.
                if (!string.IsNullOrEmpty(result.SkipToken) && !Request.Properties.ContainsKey("SkipToken"))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, result.SkipToken);
                    Request.Properties.Add("SkipToken", skipTokenId);
                    Request.Properties["EnableTimeBasedPagination"] = result.EnableTimeBasedPagination;
                }
                else
                {
                    // When there is no further token, or an earlier call in this request already
                    // published one, the cache entry for the incoming id is removed.
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // ToArray runs ProcessValue.FromModel once here, so the returned sequence does not
                // re-project on every enumeration; each value is mapped together with the query.
                return result.AsEnumerable().Select(v => ProcessValue.FromModel(v, query)).ToArray();
            }
            catch (Exception ex)
            {
                throw ex.CommonExceptionHandler("Error retrieving process values from Tags.GetRaw");
            }
            finally
            {
                // Cancelling in finally ends the token's use once the call is over, whatever the
                // outcome.
                apiTimeoutCtsSource.Cancel();
                stopwatch.Stop();
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Returns the daily summaries of one tag. The caller is checked for authorization and the
        /// key for blankness; the key is put in front of the caller's filter and turned into a
        /// SummaryQueryParameter by BuildSummaryQuery, and a null query gives 404. If the query's
        /// time zone has a DST change in its range, GetDSTValues splits the work; otherwise one
        /// repository call answers it. $filter allows only equality, ordering comparisons, And and
        /// Or, with no arithmetic.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format,
                AllowedLogicalOperators = AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThanOrEqual | AllowedLogicalOperators.And | AllowedLogicalOperators.Or,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None)]
        public async Task<IEnumerable<DailySummary>> GetDaily([FromODataUri] string key, ODataQueryOptions opts)
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // Example: with escaped key K and $filter "P gt 5 or P lt 1", the result is "FQN eq
            // 'K' and (P gt 5 or P lt 1)". Without a $filter, the FQN clause is the whole filter.
            string fqnFilter = $"FQN eq '{DecodeKeyValue(key).EscapeODataFilter()}'";
            string filter = opts.Filter == null ? fqnFilter : $"{fqnFilter} and ({opts.Filter.RawValue})";
            // A parser for this combined $filter alone is built from the request's query context,
            // and the FilterQueryOption wraps the combined text with it; the caller's own filter
            // option is not passed on.
            var filterParser = BuildQueryOptionParser(opts.Context, new Dictionary<string, string>
                {
                    {"$filter", filter }
                });

            var filterOpts = new FilterQueryOption(filter, opts.Context, filterParser);

            SummaryQueryParameter query = QueryHelper.BuildSummaryQuery(Request, filterOpts, opts, "Daily");
            if (query == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // The builder gathers the FQNs of every branch of the filter, so the query is held
            // to the key's tag.
            query.FullyQualifiedTagNames = new[] { DecodeKeyValue(key) };

            CancellationTokenSource apiTimeoutCtsSource = new CancellationTokenSource();
            var summaryRepository = await RepositoryFactory.GetSummaryRepositoryAsync(User);
            if (summaryRepository == null)
            {
                return new DailySummary[0];
            }

            // Only the daily endpoint splits on DST changes; hourly and minutely queries go
            // straight to the repository even when the range crosses a transition.
            // An unknown time zone is a bad request, as on the summaries' POST.
            bool isDstAvailable;
            // IsDSTAvailable also rewrites query.TimeZone to its Windows id, which GetDSTValues
            // relies on. Only ArgumentException is handled here, so other failures, such as a
            // missing start or end time, propagate unchanged.
            try
            {
                isDstAvailable = IsDSTAvailable(query);
            }
            catch (ArgumentException ex)
            {
                throw ex.CommonExceptionHandler("Error retrieving daily summaries");
            }

            if (isDstAvailable)
            {
                return await GetDSTValues(query, opts);
            }

            var result = await summaryRepository.GetValues(apiTimeoutCtsSource.Token, query);
            // The mapping stays lazy until ToArray at the end, which runs after any expansion.
            var summaries = result.Select(Summary.FromModel).Select(DailySummary.FromSummaryEntity);

            if (!Request.Properties.ContainsKey("LicenseViolation"))
            {
                Request.Properties.Add("LicenseViolation", result.LicenseViolation);
            }

            if (opts != null)
            {
                string expand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                if (!string.IsNullOrEmpty(expand))
                {
                    summaries = await ExpandDailySummary(summaries, expand, opts);
                }
            }

            return summaries.ToArray();
        }

        /// <summary>
        /// Returns the hourly summaries of one tag, built like GetDaily with "Hourly" passed to
        /// BuildSummaryQuery. The results go to the repository in one call, and expansion can add
        /// Minutely and Raw through ExpandHourlySummary.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format,
            AllowedLogicalOperators = AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThanOrEqual | AllowedLogicalOperators.And | AllowedLogicalOperators.Or,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None)]
        public async Task<IEnumerable<HourlySummary>> GetHourly([FromODataUri] string key, ODataQueryOptions opts)
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            string fqnFilter = $"FQN eq '{DecodeKeyValue(key).EscapeODataFilter()}'";
            string filter = opts.Filter == null ? fqnFilter : $"{fqnFilter} and ({opts.Filter.RawValue})";
            var filterParser = BuildQueryOptionParser(opts.Context, new Dictionary<string, string>
                {
                    {"$filter", filter }
                });

            var filterOpts = new FilterQueryOption(filter, opts.Context, filterParser);

            SummaryQueryParameter query = QueryHelper.BuildSummaryQuery(Request, filterOpts, opts, "Hourly");
            if (query == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            query.FullyQualifiedTagNames = new[] { DecodeKeyValue(key) };

            CancellationTokenSource apiTimeoutCtsSource = new CancellationTokenSource();
            var summaryRepository = await RepositoryFactory.GetSummaryRepositoryAsync(User);
            if (summaryRepository == null)
            {
                return new HourlySummary[0];
            }

            var result = await summaryRepository.GetValues(apiTimeoutCtsSource.Token, query);
            var summaries = result.Select(Summary.FromModel).Select(HourlySummary.FromSummaryEntity);

            if (!Request.Properties.ContainsKey("LicenseViolation"))
            {
                Request.Properties.Add("LicenseViolation", result.LicenseViolation);
            }

            if (opts != null)
            {
                string expand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                if (!string.IsNullOrEmpty(expand))
                {
                    summaries = await ExpandHourlySummary(summaries, expand, opts);
                }
            }

            return summaries.ToArray();
        }

        /// <summary>
        /// Returns the minutely summaries of one tag, built like GetHourly with "Minutely" passed
        /// to BuildSummaryQuery; only Raw can be expanded, through ExpandMinutelySummary.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format,
            AllowedLogicalOperators = AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThanOrEqual | AllowedLogicalOperators.And | AllowedLogicalOperators.Or,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None)]
        public async Task<IEnumerable<MinutelySummary>> GetMinutely([FromODataUri] string key, ODataQueryOptions opts)
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            string fqnFilter = $"FQN eq '{DecodeKeyValue(key).EscapeODataFilter()}'";
            string filter = opts.Filter == null ? fqnFilter : $"{fqnFilter} and ({opts.Filter.RawValue})";
            var filterParser = BuildQueryOptionParser(opts.Context, new Dictionary<string, string>
                {
                    {"$filter", filter }
                });

            var filterOpts = new FilterQueryOption(filter, opts.Context, filterParser);

            SummaryQueryParameter query = QueryHelper.BuildSummaryQuery(Request, filterOpts, opts, "Minutely");
            if (query == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            query.FullyQualifiedTagNames = new[] { DecodeKeyValue(key) };

            CancellationTokenSource apiTimeoutCtsSource = new CancellationTokenSource();
            var summaryRepository = await RepositoryFactory.GetSummaryRepositoryAsync(User);
            if (summaryRepository == null)
            {
                return new MinutelySummary[0];
            }

            var result = await summaryRepository.GetValues(apiTimeoutCtsSource.Token, query);
            var summaries = result.Select(Summary.FromModel).Select(MinutelySummary.FromSummaryEntity);

            if (!Request.Properties.ContainsKey("LicenseViolation"))
            {
                Request.Properties.Add("LicenseViolation", result.LicenseViolation);
            }

            if (opts != null)
            {
                string expand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                if (!string.IsNullOrEmpty(expand))
                {
                    summaries = await ExpandMinutelySummary(summaries, expand, opts);
                }
            }

            return summaries.ToArray();
        }

        /// <summary>
        /// Returns one property of one tag, found by its decoded FQN, or 404 when no tag has that
        /// FQN. GetTagRepository runs before the try, so an unauthorized caller gets its 401 before
        /// impersonation starts. The lookup passes !IsOnPremise, unlike the keyed Get, which passes
        /// true. The other single-property reads below follow the same steps.
        /// </summary>
        public async Task<IHttpActionResult> GetDescription([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.Description);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning EngUnit.
        /// </summary>
        public async Task<IHttpActionResult> GetEngUnit([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.EngUnit);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning EngUnitMax.
        /// </summary>
        public async Task<IHttpActionResult> GetEngUnitMax([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.EngUnitMax);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning EngUnitMin.
        /// </summary>
        public async Task<IHttpActionResult> GetEngUnitMin([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.EngUnitMin);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning InterpolationType.
        /// </summary>
        public async Task<IHttpActionResult> GetInterpolationType([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.InterpolationType);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning MessageOff.
        /// </summary>
        public async Task<IHttpActionResult> GetMessageOff([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.MessageOff);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning Source.
        /// </summary>
        public async Task<IHttpActionResult> GetSource([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.Source);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning TagName.
        /// </summary>
        public async Task<IHttpActionResult> GetTagName([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.TagName);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Same lookup as GetDescription, returning TagType.
        /// </summary>
        public async Task<IHttpActionResult> GetTagType([FromODataUri] string key)
        {
            var tagRepository = await GetTagRepository();
            try
            {
                ImpersonateUser();
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(DecodeKeyValue(key), !IsOnPremise);
                if (tag == null)
                {
                    return NotFound();
                }

                return Ok(tag.TagType);
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Bulk tag endpoint; the ValidateModel attribute names TagValidator for the body. The
        /// first non-null of Query, Delete and Properties, checked in that order, picks the
        /// operation. Query returns the found tags with 200, Delete returns BulkDelete's own
        /// response, and Edit returns per-tag status entries with the status from
        /// GetResponseStatus. A body with none of the three gets 200 with a null body, and
        /// operation names the step in the error message.
        /// </summary>
        [ElleLix.Historian.OData.ValidateModel(typeof(TagValidator))]
        public async Task<IHttpActionResult> Post([FromBody] TagPostParameter metaDataQueryParameter)
        {
            CancellationTokenSource apiTimeoutCtsSource = new CancellationTokenSource();
            apiTimeoutCtsSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            string operation = "Unknown";
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                IEnumerable<Tag> results = null;
                var statusCode = HttpStatusCode.OK;

                if (metaDataQueryParameter.Query != null)
                {
                    operation = "Query";
                    results = await BulkTagsQuery(metaDataQueryParameter);
                }

                else if (metaDataQueryParameter.Delete != null)
                {
                    operation = "Delete";
                    return await BulkDelete(metaDataQueryParameter);
                }

                else if (metaDataQueryParameter.Properties != null)
                {
                    operation = "Edit";
                    results = await BulkTagsEdit(metaDataQueryParameter);
                    statusCode = GetResponseStatus(results);
                }

                return ResponseMessage(Request.CreateResponse(statusCode, results));
            }
            catch (Exception e)
            {
                throw e.CommonExceptionHandler($"Error while performing {operation} using POST");
            }
            finally
            {
                UndoImpersonateUser();
                HistorianPerformanceCounter.RecordTagRetrievalTime(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// GetDaily is passed options built from the request for the summary type, as it reads them
        /// before any null check. First() would fail on an empty series; a tag with no data in
        /// range does not produce an FQN here.
        /// </summary>
        public async Task<IHttpActionResult> GetDailySummaryFQN([FromODataUri] string key)
        {
            IEnumerable<DailySummary> summaries = await GetDaily(key, new ODataQueryOptions(new ODataQueryContext(Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(DailySummary), Request.ODataProperties().Path), Request));
            return Ok(summaries.First().FQN);
        }

        /// <summary>
        /// Same as GetDailySummaryFQN for the hourly set; the FQN of the first summary returned is
        /// the answer.
        /// </summary>
        public async Task<IHttpActionResult> GetHourlySummaryFQN([FromODataUri] string key)
        {
            IEnumerable<HourlySummary> summaries = await GetHourly(key, new ODataQueryOptions(new ODataQueryContext(Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(HourlySummary), Request.ODataProperties().Path), Request));
            return Ok(summaries.First().FQN);
        }

        /// <summary>
        /// Same as GetDailySummaryFQN for the minutely set; the FQN of the first summary returned
        /// is the answer.
        /// </summary>
        public async Task<IHttpActionResult> GetMinutelySummaryFQN([FromODataUri] string key)
        {
            IEnumerable<MinutelySummary> summaries = await GetMinutely(key, new ODataQueryOptions(new ODataQueryContext(Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(MinutelySummary), Request.ODataProperties().Path), Request));
            return Ok(summaries.First().FQN);
        }

        /// <summary>
        /// Lists entity links for one navigation property of a tag. It runs GetDaily, GetHourly,
        /// GetMinutely or GetRaw with fresh options on the current request and formats one URL per
        /// returned value. Any other navigation property name returns an empty list, and only
        /// $format is allowed.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty, ODataQueryOptions opts)
        {
            var filterOpts = new ODataQueryOptions(opts.Context, opts.Request);
            IEnumerable<string> links = new List<string>();
            // The key fills {0} and each value's FQN fills {1}, so for "Daily" a link ends in
            // "/Tags('k')/Daily('f')", where k and f are the escaped literals.
            var baseUrl = GetBaseUrl() + "/Historian/v1/Tags('{0}')/" + navigationProperty + "('{1}')";
            // The key's quotes are doubled for the key literal, which is escaped for the URL, once
            // for every link.
            var keyLiteral = Uri.EscapeDataString(key.Replace("'", "''"));
            switch (navigationProperty)
            {
                case "Daily":
                    // Each value's FQN goes through the same quote doubling and URL escaping as
                    // the key before it is placed in the link.
                    links = (await GetDaily(key, filterOpts)).Select(value =>
                        string.Format(baseUrl, keyLiteral, Uri.EscapeDataString(value.FQN.Replace("'", "''"))));
                    break;
                case "Hourly":
                    links = (await GetHourly(key, filterOpts)).Select(value =>
                        string.Format(baseUrl, keyLiteral, Uri.EscapeDataString(value.FQN.Replace("'", "''"))));
                    break;
                case "Minutely":
                    links = (await GetMinutely(key, filterOpts)).Select(value =>
                        string.Format(baseUrl, keyLiteral, Uri.EscapeDataString(value.FQN.Replace("'", "''"))));
                    break;
                case "Raw":
                    links = (await GetRaw(key, filterOpts)).Select(value =>
                        string.Format(baseUrl, keyLiteral, Uri.EscapeDataString(value.FQN.Replace("'", "''"))));
                    break;
            }

            return links;
        }

        /// <summary>
        /// Decides whether a summary query must be split for DST, and returns false when there is
        /// no time zone. Otherwise the IANA name is converted to a Windows id and written back into
        /// query.TimeZone. It returns true only when that zone observes DST and a transition falls
        /// between StartTime and EndTime. An unknown name, whether from an empty conversion or from
        /// InvalidTimeZoneException, becomes an ArgumentException with the InvalidTimezone message.
        /// </summary>
        internal static bool IsDSTAvailable(SummaryQueryParameter query)
        {
            if (string.IsNullOrEmpty(query.TimeZone))
            {
                return false;
            }

            try
            {
                var windowsTimeZone = TimeZoneConverter.TZConvert.IanaToWindows(query.TimeZone);
                if (string.IsNullOrWhiteSpace(windowsTimeZone))
                {
                    throw new ArgumentException(string.Format(Resources.InvalidTimezone, query.TimeZone));
                }

                // The rewrite stays on the caller's query object, so GetDSTValues and GetDaily's
                // single repository call see the Windows id, not the name the client sent.
                query.TimeZone = windowsTimeZone;
                // DST related query
                bool isDstEnabled = ElleLix.Historian.OData.TimeZoneHelper.IsDSTTimeZone(windowsTimeZone);
                
                var localTimeZone = new ElleLix.Historian.OData.TimeZoneHelper(
                    windowsTimeZone);


                // Reading .Value throws InvalidOperationException when StartTime or EndTime is
                // null, and that exception is not caught here.
                if (isDstEnabled && localTimeZone.IsDstTransition(query.StartTime.Value.DateTime,
                        query.EndTime.Value.DateTime))
                {
                    return true;
                }

                return false;
            }
            catch (InvalidTimeZoneException)
            {
                throw new ArgumentException(string.Format(Resources.InvalidTimezone, query.TimeZone));
            }
        }

        /// <summary>
        /// Guards resultSummaries in GetDSTValues, where up to five range queries add their results
        /// concurrently.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Registers "DailySummaries", keyed by FQN, with Raw, Hourly and Minutely collections.
        /// Navigation links are built for Minutely and Hourly only, naming this set and the Tags
        /// set.
        /// </summary>
        private static void ConfigureDailySummaryEntity(ODataModelBuilder modelBuilder)
        {
            EntitySetConfiguration<DailySummary> dailySummaryEntitySetConfiguration =
                modelBuilder.EntitySet<DailySummary>("DailySummaries");

            EntityTypeConfiguration<DailySummary> dailySummaryEntityConfiguration = dailySummaryEntitySetConfiguration.EntityType;

            dailySummaryEntityConfiguration.HasKey(t => t.FQN);
            dailySummaryEntityConfiguration.HasMany(t => t.Raw);
            dailySummaryEntityConfiguration.HasMany(t => t.Hourly);
            dailySummaryEntityConfiguration.HasMany(t => t.Minutely);

            var navigationLinkArray = new[] { "Minutely", "Hourly" };
            BuildNavigationLink(dailySummaryEntitySetConfiguration, "FQN", navigationLinkArray, "DailySummaries", "Tags");
        }

        /// <summary>
        /// Registers "HourlySummaries" the same way, with Raw and Minutely collections and a link
        /// for Minutely only.
        /// </summary>
        private static void ConfigureHourlySummaryEntity(ODataModelBuilder modelBuilder)
        {
            EntitySetConfiguration<HourlySummary> hourlySummaryEntitySetConfiguration =
                modelBuilder.EntitySet<HourlySummary>("HourlySummaries");

            EntityTypeConfiguration<HourlySummary> hourlySummaryEntityConfiguration = hourlySummaryEntitySetConfiguration.EntityType;

            hourlySummaryEntityConfiguration.HasKey(t => t.FQN);
            hourlySummaryEntityConfiguration.HasMany(t => t.Raw);
            hourlySummaryEntityConfiguration.HasMany(t => t.Minutely);

            var navigationLinkArray = new[] { "Minutely" };
            BuildNavigationLink(hourlySummaryEntitySetConfiguration, "FQN", navigationLinkArray, "HourlySummaries", "Tags");
        }

        /// <summary>
        /// The minutely set gets a key and a Raw collection but no navigation links.
        /// </summary>
        private static void ConfigureMinutelySummaryEntity(ODataModelBuilder modelBuilder)
        {
            EntityTypeConfiguration<MinutelySummary> minutelySummaryEntityConfiguration =
                modelBuilder.EntitySet<MinutelySummary>("MinutelySummaries").EntityType;

            minutelySummaryEntityConfiguration.HasKey(t => t.FQN);
            minutelySummaryEntityConfiguration.HasMany(t => t.Raw);
        }

        /// <summary>
        /// Maps the extended-property response to per-tag result entries according to its overall
        /// status; a status outside the three cases leaves the result null.
        /// </summary>
        private static IEnumerable<Tag> ConvertToTagResult(TagExtendedPropertyResponse tagExtendedPropertiesResponse,
            TagPostParameter metaDataQueryParameter)
        {
            IEnumerable<Tag> results = null;
            switch (tagExtendedPropertiesResponse.OperationStatus)
            {
                case TagExtendedPropertyStatus.Success:
                    results = ConvertToSuccessResponse(metaDataQueryParameter);
                    break;
                case TagExtendedPropertyStatus.PartialFailure:
                    results = ConvertToPartialSuccessResponse(metaDataQueryParameter, tagExtendedPropertiesResponse);
                    break;
                case TagExtendedPropertyStatus.Failure:
                    results = ConvertToFailedResponse(tagExtendedPropertiesResponse);
                    break;
            }

            return results;
        }

        /// <summary>
        /// Produces one entry per distinct FQN in the posted properties, each with status 200.
        /// GroupBy compares FQNs exactly, so properties for "A", "A" and "B" give two entries, and
        /// "A" and "a" give two entries as well.
        /// </summary>
        private static IEnumerable<Tag> ConvertToSuccessResponse(TagPostParameter metaDataQueryParameter)
        {
            var results = new List<Tag>();
            var propertiesByFqn = metaDataQueryParameter.Properties.GroupBy(t => t.FQN);
            foreach (var tag in propertiesByFqn)
            {
                var responseTag = new Tag();
                responseTag.ExtendedProperties = new Dictionary<string, object>();
                responseTag.FQN = tag.FirstOrDefault().FQN;
                responseTag.ExtendedProperties.Add(BulkStatusCode, (long)HttpStatusCode.OK);
                results.Add(responseTag);
            }

            return results;
        }

        /// <summary>
        /// Produces one entry per distinct posted FQN. A failed result whose key matches the FQN,
        /// ignoring case, supplies that entry's FQN, code and message. With no match, the overall
        /// code and message are used when the overall status is 206, and 200 otherwise. Example: if
        /// A fails with 404 and B does not, A gets 404 with its message and B gets 200, or 206 with
        /// the overall message when the overall status is 206.
        /// </summary>
        private static IEnumerable<Tag> ConvertToPartialSuccessResponse(TagPostParameter metaDataQueryParameter,
            TagExtendedPropertyResponse tagExtendedPropertiesResponse)
        {
            var results = new List<Tag>();
            var propertiesByFqn = metaDataQueryParameter.Properties.GroupBy(t => t.FQN);
            foreach (var tag in propertiesByFqn)
            {
                var responseTag = new Tag();
                responseTag.ExtendedProperties = new Dictionary<string, object>();
                var failedResponse = tagExtendedPropertiesResponse
                    .FailedResults.Where(res =>
                        res.Key.Equals(tag.FirstOrDefault()?.FQN ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                if (failedResponse != null)
                {
                    // The failed result's key is used, so the entry keeps the repository's casing,
                    // which can differ from the posted FQN.
                    responseTag.FQN = failedResponse.Key;
                    responseTag.ExtendedProperties.Add(BulkStatusCode, (long)failedResponse.StatusCode);
                    responseTag.ExtendedProperties.Add(BulkErrorMessage, failedResponse.ErrorMessage);
                }
                else if (tagExtendedPropertiesResponse.StatusCode == HttpStatusCode.PartialContent)
                {
                    responseTag.FQN = tag.FirstOrDefault().FQN;
                    responseTag.ExtendedProperties.Add(BulkStatusCode, (long)tagExtendedPropertiesResponse.StatusCode);
                    responseTag.ExtendedProperties.Add(BulkErrorMessage, tagExtendedPropertiesResponse.ErrorMessage);
                }
                else
                {
                    responseTag.FQN = tag.FirstOrDefault().FQN;
                    responseTag.ExtendedProperties.Add(BulkStatusCode, (long)HttpStatusCode.OK);
                }

                results.Add(responseTag);
            }

            return results;
        }

        /// <summary>
        /// Lists every failed result with its own FQN, code and message. With no failed results, it
        /// returns one entry with no FQN, status 412 and the overall message; BulkTagsEdit detects
        /// that shape and narrows the $select.
        /// </summary>
        private static IEnumerable<Tag> ConvertToFailedResponse(TagExtendedPropertyResponse tagExtendedPropertiesResponse)
        {
            var results = new List<Tag>();
            if (tagExtendedPropertiesResponse.FailedResults != null && tagExtendedPropertiesResponse.FailedResults.Count > 0)
            {
                foreach (var failedTag in tagExtendedPropertiesResponse.FailedResults)
                {
                    var failedTagResult = new Tag();
                    failedTagResult.ExtendedProperties = new Dictionary<string, object>();
                    failedTagResult.FQN = failedTag.Key;
                    failedTagResult.ExtendedProperties.Add(BulkStatusCode, (long)failedTag.StatusCode);
                    failedTagResult.ExtendedProperties.Add(BulkErrorMessage, failedTag.ErrorMessage);
                    results.Add(failedTagResult);
                }
            }
            else
            {
                var failedTagResult = new Tag();
                failedTagResult.ExtendedProperties = new Dictionary<string, object>();
                failedTagResult.ExtendedProperties.Add(BulkStatusCode, (long)HttpStatusCode.PreconditionFailed);
                failedTagResult.ExtendedProperties.Add(BulkErrorMessage, tagExtendedPropertiesResponse.ErrorMessage);
                results.Add(failedTagResult);
            }

            return results;
        }

        /// <summary>
        /// Returns the shared status when every entry carries the same one, and 207 otherwise.
        /// Example: codes 200 and 200 give 200, while 200 and 404 give 207. An empty list has no
        /// groups and gives 207, and an entry without a BulkStatusCode key makes the indexer throw.
        /// </summary>
        private static HttpStatusCode GetResponseStatus(IEnumerable<Tag> results)
        {
            var httpStatusCode = HttpStatusCodeMultiStatus;
            // Codes are stored boxed as long, so grouping compares the boxed values with Equals,
            // and the first entry's code is converted back through Int32.
            if (results.GroupBy(result => result.ExtendedProperties[BulkStatusCode]).Count() == 1)
            {
                httpStatusCode =
                    (HttpStatusCode)
                        Convert.ToInt32(results.FirstOrDefault().ExtendedProperties[BulkStatusCode]);
            }

            return httpStatusCode;
        }

        /// <summary>
        /// Fills each tag's navigation collections named in expand. The nested endpoints run one
        /// after another, at most once per collection for each distinct FQN, with the results kept
        /// in one dictionary per collection. Matching is by substring, so any expand text
        /// containing "Daily" requests daily summaries. The tags are then rebuilt with every scalar
        /// field copied and each collection set to the fetched values or to an empty list.
        /// </summary>
        private async Task<IEnumerable<Tag>> ExpandTagsSummary(IEnumerable<Tag> queryTags, string expand, ODataQueryOptions opts)
        {
            var dictMinutely = new Dictionary<string, IEnumerable<MinutelySummary>>();
            var dictHourly = new Dictionary<string, IEnumerable<HourlySummary>>();
            var dictDaily = new Dictionary<string, IEnumerable<DailySummary>>();
            var dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();
            // The nested calls get fresh options, built from a copy of the request without the
            // parent's $top, $skip, $filter and $skiptoken, so the tags' paging and filter do not
            // also page or filter the child collections.
            var childQuery = Request.GetQueryNameValuePairs()
                .Where(p => !new[] { "$top", "$skip", "$filter", "$skiptoken" }.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
            var childRequest = new HttpRequestMessage(Request.Method, Request.RequestUri.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", childQuery));
            // Every request property is copied except the cached query pairs, so the child options
            // read their query from the new URI rather than from the parent's parsed pairs. The
            // property values are the same objects, not copies.
            foreach (var property in Request.Properties.Where(p => p.Key != HttpPropertyKeys.RequestQueryNameValuePairsKey))
            {
                childRequest.Properties.Add(property.Key, property.Value);
            }

            var options = new ODataQueryOptions(opts.Context, childRequest);
            foreach (var tag in queryTags)
            {
                if (expand.Contains("Minutely") && !dictMinutely.ContainsKey(tag.FQN))
                {
                    // The nested calls take the tag's FQN as their key. They still write
                    // LicenseViolation and SkipToken into the parent Request's properties, not
                    // into childRequest.
                    dictMinutely.Add(tag.FQN, await GetMinutely(tag.FQN, options));
                }

                if (expand.Contains("Hourly") && !dictHourly.ContainsKey(tag.FQN))
                {
                    dictHourly.Add(tag.FQN, await GetHourly(tag.FQN, options));
                }

                if (expand.Contains("Daily") && !dictDaily.ContainsKey(tag.FQN))
                {
                    dictDaily.Add(tag.FQN, await GetDaily(tag.FQN, options));
                }

                if (expand.Contains("Raw") && !dictRaw.ContainsKey(tag.FQN))
                {
                    dictRaw.Add(tag.FQN, await GetRaw(tag.FQN, options));
                }
            }

            //Construct Tags with summary
            return queryTags.Select(tag => new Tag
            {
                TagName = tag.TagName,
                TagType = tag.TagType,
                ExtendedProperties = tag.ExtendedProperties,
                FQN = tag.FQN,
                Source = tag.Source,
                InterpolationType = tag.InterpolationType,
                Description = tag.Description,
                MessageOff = tag.MessageOff,
                MessageOn = tag.MessageOn,
                Raw = !dictRaw.ContainsKey(tag.FQN) ? new List<ProcessValue>() : dictRaw[tag.FQN],
                EngUnit = tag.EngUnit,
                EngUnitMin = tag.EngUnitMin,
                EngUnitMax = tag.EngUnitMax,
                Minutely = !dictMinutely.ContainsKey(tag.FQN) ? new List<MinutelySummary>() : dictMinutely[tag.FQN],
                Hourly = !dictHourly.ContainsKey(tag.FQN) ? new List<HourlySummary>() : dictHourly[tag.FQN],
                Daily = !dictDaily.ContainsKey(tag.FQN) ? new List<DailySummary>() : dictDaily[tag.FQN]
            });
        }

        /// <summary>
        /// Expands daily summaries. Unlike ExpandTagsSummary, the options are built on the current
        /// Request unchanged, so its $filter, $top and $skip reach every nested call. Nested calls
        /// are keyed by FQN, so all summaries with one FQN share one fetched collection: seven
        /// daily rows for tag T make one GetHourly call, and all seven rows get the same hourly
        /// list.
        /// </summary>
        private async Task<IEnumerable<DailySummary>> ExpandDailySummary(IEnumerable<DailySummary> result, string expand, ODataQueryOptions opts)
        {
            var dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();
            var dictMinutely = new Dictionary<string, IEnumerable<MinutelySummary>>();
            var dictHourly = new Dictionary<string, IEnumerable<HourlySummary>>();
            var options = new ODataQueryOptions(opts.Context, Request);

            foreach (var summary in result)
            {
                if (expand.Contains("Minutely") && !dictMinutely.ContainsKey(summary.FQN))
                {
                    dictMinutely.Add(summary.FQN, await GetMinutely(summary.FQN, options));
                }

                if (expand.Contains("Hourly") && !dictHourly.ContainsKey(summary.FQN))
                {
                    dictHourly.Add(summary.FQN, await GetHourly(summary.FQN, options));
                }

                if (expand.Contains("Raw") && !dictRaw.ContainsKey(summary.FQN))
                {
                    dictRaw.Add(summary.FQN, await GetRaw(summary.FQN, options));
                }
            }

            return result.Select(daily => new DailySummary
            {
                FQN = daily.FQN,
                Hourly = !dictHourly.ContainsKey(daily.FQN) ? new List<HourlySummary>() : dictHourly[daily.FQN],
                Minutely = !dictMinutely.ContainsKey(daily.FQN) ? new List<MinutelySummary>() : dictMinutely[daily.FQN],
                Raw = !dictRaw.ContainsKey(daily.FQN) ? new List<ProcessValue>() : dictRaw[daily.FQN],
                StartDateTime = daily.StartDateTime,
                EndDateTime = daily.EndDateTime,
                OpcQuality = daily.OpcQuality,
                PercentGood = daily.PercentGood,
                Analog = daily.Analog,
                Split = daily.Split,
                Contained = daily.Contained
            });
        }

        /// <summary>
        /// Works like ExpandDailySummary for hourly rows, fetching Minutely and Raw.
        /// </summary>
        private async Task<IEnumerable<HourlySummary>> ExpandHourlySummary(IEnumerable<HourlySummary> result, string expand, ODataQueryOptions opts)
        {
            var dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();
            var dictMinutely = new Dictionary<string, IEnumerable<MinutelySummary>>();
            var options = new ODataQueryOptions(opts.Context, Request);
            foreach (var summary in result)
            {
                if (expand.Contains("Minutely") && !dictMinutely.ContainsKey(summary.FQN))
                {
                    dictMinutely.Add(summary.FQN, await GetMinutely(summary.FQN, options));
                }

                if (expand.Contains("Raw") && !dictRaw.ContainsKey(summary.FQN))
                {
                    dictRaw.Add(summary.FQN, await GetRaw(summary.FQN, options));
                }
            }

            return result.Select(hourly => new HourlySummary
            {
                FQN = hourly.FQN,
                Minutely = !dictMinutely.ContainsKey(hourly.FQN) ? new List<MinutelySummary>() : dictMinutely[hourly.FQN],
                Raw = !dictRaw.ContainsKey(hourly.FQN) ? new List<ProcessValue>() : dictRaw[hourly.FQN],
                StartDateTime = hourly.StartDateTime,
                EndDateTime = hourly.EndDateTime,
                OpcQuality = hourly.OpcQuality,
                PercentGood = hourly.PercentGood,
                Analog = hourly.Analog,
                Split = hourly.Split,
                Contained = hourly.Contained
            });
        }

        /// <summary>
        /// Works like ExpandDailySummary for minutely rows, where only Raw can be fetched.
        /// </summary>
        private async Task<IEnumerable<MinutelySummary>> ExpandMinutelySummary(IEnumerable<MinutelySummary> result, string expand, ODataQueryOptions opts)
        {
            var dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();
            var options = new ODataQueryOptions(opts.Context, Request);

            foreach (var summary in result)
            {
                if (expand.Contains("Raw") && !dictRaw.ContainsKey(summary.FQN))
                {
                    dictRaw.Add(summary.FQN, await GetRaw(summary.FQN, options));
                }
            }

            return result.Select(minutely => new MinutelySummary
            {
                FQN = minutely.FQN,
                Raw = !dictRaw.ContainsKey(minutely.FQN) ? new List<ProcessValue>() : dictRaw[minutely.FQN],
                StartDateTime = minutely.StartDateTime,
                EndDateTime = minutely.EndDateTime,
                OpcQuality = minutely.OpcQuality,
                PercentGood = minutely.PercentGood,
                Analog = minutely.Analog,
                Split = minutely.Split,
                Contained = minutely.Contained
            });
        }

        /// <summary>
        /// Throws 401 for an unauthorized caller before RepositoryFactory is asked; the repository
        /// it returns can still be null.
        /// </summary>
        private async Task<ITagRepository> GetTagRepository()
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            return await RepositoryFactory.GetTagRepositoryAsync(User);
        }

        /// <summary>
        /// Splits a daily query whose range crosses a DST change into the ranges from
        /// ConvertToRanges, each with its own start, end and resolution. A clone of the query runs
        /// for each range, at most five at a time. Each range's summaries are expanded if requested
        /// and added to a shared list under syncObject. The union is sorted by StartDateTime,
        /// because the ranges finish in any order.
        /// </summary>
        private async Task<IEnumerable<DailySummary>> GetDSTValues(SummaryQueryParameter query, ODataQueryOptions opts)
        {
            var apiTimeoutCtsSource = new CancellationTokenSource();
            // query.TimeZone already holds the Windows id written by IsDSTAvailable, and that id
            // is what GetTimeZoneName receives.
            var localTimeZone = new ElleLix.Historian.OData.TimeZoneHelper(
                ElleLix.Historian.OData.TimeZoneHelper.GetTimeZoneName(query.TimeZone));

            var queryList = localTimeZone.ConvertToRanges(query);
            var summaryRepository = await RepositoryFactory.GetSummaryRepositoryAsync(User);

            var resultSummaries = new List<DailySummary>();
            // The semaphore lets five ranges query at once. The release in finally frees a slot
            // even when a repository call or an expansion throws, and the await on Task.WhenAll
            // then rethrows.
            var throttle = new SemaphoreSlim(5);
            await Task.WhenAll(queryList.Select(async queryRange =>
            {
                await throttle.WaitAsync();
                try
                {
                    // Each range works on its own clone, so setting StartTime, EndTime and
                    // Resolution changes neither the shared query nor another range's copy.
                    var subQuery = (SummaryQueryParameter)query.Clone();
                    subQuery.StartTime = queryRange.Item1;
                    subQuery.EndTime = queryRange.Item2;
                    subQuery.Resolution = queryRange.Item3;

                    IEnumerable<DailySummary> summaries = (await summaryRepository.GetValues(apiTimeoutCtsSource.Token, subQuery))
                        .Select(summaryValue => Summary.FromModel(summaryValue))
                        .Select(summary => DailySummary.FromSummaryEntity(summary));

                    if (opts != null)
                    {
                        string expand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                        if (!string.IsNullOrEmpty(expand))
                        {
                            summaries = await ExpandDailySummary(summaries, expand, opts);
                        }
                    }

                    lock (syncObject)
                    {
                        resultSummaries.AddRange(summaries);
                    }
                }
                finally
                {
                    throttle.Release();
                }
            }));

            return resultSummaries.OrderBy(summary => summary.StartDateTime).ToArray();
        }

        /// <summary>
        /// Sends every posted extended property to the repository in one call and turns the
        /// response into per-tag status entries. The response $select is forced to FQN and the two
        /// status keys before the call. It is narrowed to the status keys alone when the only entry
        /// is a failure without an FQN. A null repository gives an empty list.
        /// </summary>
        private async Task<IEnumerable<Tag>> BulkTagsEdit(TagPostParameter metaDataQueryParameter)
        {
            var tagExtendedPropertiesRepository = await GetTagExtendedPropertiesRepository();
            if (tagExtendedPropertiesRepository == null)
            {
                return new Tag[0];
            }

            var context = new ODataQueryContext(Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(Tag), Request.ODataProperties().Path);

            // nameof gives "FQN", so the select reads "FQN,_StatusCode,_ErrorMessage".
            var query = $"{nameof(Tag.FQN).ToUpperInvariant()},{BulkStatusCode},{BulkErrorMessage}";
            var selectExpand = new SelectExpandQueryOption(query, string.Empty, context, BuildQueryOptionParser(context, new Dictionary<string, string>
                {
                    {"$select", query }
                }));

            // The SelectExpandClause in the request's OData properties shapes the serialized
            // response, so each status entry shows only these fields.
            Request.ODataProperties().SelectExpandClause = selectExpand.SelectExpandClause;

            var result = await tagExtendedPropertiesRepository.AddTagExtendedPropertiesAsync(metaDataQueryParameter.Properties.Select(property => new Models.TagExtendedProperty
            {
                // TagName is not being set intentionally as an invalid TagName will cause ErrorResponse to 
                // be not to be reported correctly due to Extended Properties are not getting set correctly
                FullyQualifiedName = property.FQN ?? string.Empty,
                PropertyName = property.PropertyName,
                Text = property.Text,
                Type = property.Type,
                Value = property.Value,
                Searchable = SelectSearchable(property),
                SubstringSearchable = property.SubstringSearchable,
                Facetable = property.Facetable
            }));

            var results = ConvertToTagResult(result, metaDataQueryParameter);
            // That shape comes only from ConvertToFailedResponse when there are no failed results,
            // which leaves no FQN to show.
            if (results != null && results.Count().Equals(1) && result.OperationStatus.Equals(TagExtendedPropertyStatus.Failure)
                 && string.IsNullOrEmpty(results.First().FQN))
            {
                var properties = $"{BulkStatusCode},{BulkErrorMessage}";
                var selectExpandValues = new SelectExpandQueryOption(properties, string.Empty, context, BuildQueryOptionParser(context, new Dictionary<string, string>
                {
                    {"$select", properties }
                }));

                Request.ODataProperties().SelectExpandClause = selectExpandValues.SelectExpandClause;
            }

            return results;
        }

        /// <summary>
        /// Examples: SubstringSearchable true with Searchable false or null gives true;
        /// SubstringSearchable false or null passes Searchable through unchanged, including null.
        /// </summary>
        private static bool? SelectSearchable(PostTagExtendedProperty property)
        {        
            if (property.SubstringSearchable.HasValue && property.SubstringSearchable.Value)
                {
                    // When SubstringSearchable is set to true return it
                    return property.SubstringSearchable;
                }
            // Otherwise return Searchable value(nullable)
            return property.Searchable;
        }

        /// <summary>
        /// Finds the tags named in the POST body by FQN, by tag id or by filter parameters. FQNs
        /// are de-duplicated and sorted, and Top is their count, which is 0 when none are given.
        /// Filter parameters become a where clause only when no FQN or tag id is given. A $select
        /// in the body is cleaned and set on the request, so the response shows only those fields.
        /// </summary>
        private async Task<IEnumerable<Tag>> BulkTagsQuery(TagPostParameter metaDataQueryParameter)
        {
            var tagRepository = await GetTagRepository();
            if (tagRepository == null)
            {
                return new Tag[0];
            }

            var fqnSet = new List<string>();

            if (metaDataQueryParameter.Query.FQN != null)
            {
                fqnSet = metaDataQueryParameter.Query.FQN.Distinct().OrderBy(s => s).ToList();
            }

            if (!string.IsNullOrWhiteSpace(metaDataQueryParameter.Query.Select))
            {
                // Fields are trimmed and empty ones dropped, so " FQN, ,TagName " becomes
                // "FQN,TagName".
                metaDataQueryParameter.Query.Select = string.Join(",", from x in (metaDataQueryParameter.Query.Select.Split(','))
                                                                       let field = x.Trim()
                                                                       where !string.IsNullOrWhiteSpace(field)
                                                                       select field);


                var context = new ODataQueryContext(Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
                    typeof(Tag), Request.ODataProperties().Path);
                var selectExpand = new SelectExpandQueryOption(metaDataQueryParameter.Query.Select, string.Empty,
                    context, BuildQueryOptionParser(context, new Dictionary<string, string>
                    {
                        {"$select", metaDataQueryParameter.Query.Select }
                    }));

                Request.ODataProperties().SelectExpandClause = selectExpand.SelectExpandClause;
                // The cleaned select is also stored under "select", and Add throws if a property
                // with that name is already there.
                Request.Properties.Add("select", metaDataQueryParameter.Query.Select);
            }

            var tagRequest = new TagRepositoryRequest
            {
                FullyQualifiedNames = fqnSet,
                TagIds = metaDataQueryParameter.Query.TagId,
                Top = fqnSet.Count(),
                IncludeExtendedProperties = true,
                SelectClause = metaDataQueryParameter.Query.Select,
                AllVersions = metaDataQueryParameter.Query.AllVersions
            };

            if ((metaDataQueryParameter.Query.FQN == null || !metaDataQueryParameter.Query.FQN.Any()) &&
                (metaDataQueryParameter.Query.TagId == null || !metaDataQueryParameter.Query.TagId.Any()) &&
                metaDataQueryParameter.Query.FilterParameters != null &&
                metaDataQueryParameter.Query.FilterParameters.Any())
            {
                TagQueryBuilder.BuildWhereClause(metaDataQueryParameter, tagRequest);
            }

            // The rows are copied to a list once, while the mapping to Tag stays lazy until the
            // result is enumerated.
            return tagRepository.GetAllTags(tagRequest).ToList().Select(t => Tag.FromModel(t));
        }

        /// <summary>
        /// Deletes the posted FQNs, de-duplicated and sorted, in one repository call, and a null
        /// FQN list sends an empty one. The repository's status code and content become the
        /// response. On failure the content is replaced by a message carrying a new error id, and
        /// the same id is logged with the repository's error message, so a client report can be
        /// matched to the log. A null repository gives 404.
        /// </summary>
        private async Task<IHttpActionResult> BulkDelete(TagPostParameter metaDataQueryParameter)
        {
            var tagRepository = await GetTagRepository();
            if (tagRepository == null)
            {
                return NotFound();
            }

            var fqnSet = new List<string>();

            if (metaDataQueryParameter.Delete.FQN != null)
            {
                fqnSet = metaDataQueryParameter.Delete.FQN.Distinct().OrderBy(s => s).ToList();
            }

            var apiResponse = await tagRepository.DeleteTagsByTagNamesAsync(new TagRepositoryRequest
            {
                FullyQualifiedNames = fqnSet
            });

            var response = new HttpResponseMessage(apiResponse.StatusCode);
            response.Content = new StringContent(apiResponse.Content);
            if (!apiResponse.Success)
            {
                var errorId = Guid.NewGuid();
                var contentError = $"Failed to delete tags, errorId: {errorId}, content: {apiResponse.Content}";
                ElleLixEventSource.Log.Info($"{contentError}, errorMessage: {apiResponse.ErrorMessage}");
                response.Content = new StringContent(contentError);
            }

            return ResponseMessage(response);
        }

        /// <summary>
        /// Works like GetTagRepository for the extended-properties repository used by BulkTagsEdit;
        /// the result can be null.
        /// </summary>
        private async Task<ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepository()
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            return await RepositoryFactory.GetTagExtendedPropertiesRepositoryAsync(User);
        }
    }
}
