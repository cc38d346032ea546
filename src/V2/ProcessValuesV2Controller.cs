/*
 * Serves process values over OData, either from URL query options and continuation tokens (GET) or
 * from a query body (POST). Both actions check authorization, build a HistorianQueryParameter,
 * turn any where clause into tag names through the tag repository, and read rows from the process
 * value repository under a 30-second cancellation token. They then map the rows to entities and
 * record paging and license flags in Request.Properties. Continuation state stays server-side in
 * the skip token cache under a GUID key. Each call counts the request and records its elapsed time
 * in its finally block.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.ModelValidators;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.DataModel;
using ElleLix.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ProcessValue = ElleLix.Historian.ODataV2.V2.Entities.ProcessValue;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// This controller represents the Process values resource. 
    /// </summary>
    public class ProcessValuesV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Registers the "ProcessValues" entity set with the FQN string as its key, so the entity
        /// type must expose FQN.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            modelBuilder.EntitySet<ProcessValue>("ProcessValues").EntityType.HasKey<string>(processValue => processValue.FQN);
        }

        /// <summary>
        /// Returns process values
        /// </summary>
        [ProcessQueryable]
        public async Task<IEnumerable<ProcessValue>> Get(ODataQueryOptions opts)
        {
            // This source's token goes to GetValues, so repository work is cancelled 30000 ms (30
            // s) after the request starts.
            CancellationTokenSource internalCancellationTokenSource = new CancellationTokenSource();
            internalCancellationTokenSource.CancelAfter(30000);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Counted before the authorization check, so rejected requests also add to the request
            // counter.
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }
                Dictionary<string, object> parsedSkipToken = null;
                HistorianQueryParameter query = null;
                ISkipTokenCache skipTokenCache = CacheFactory.GetSkipTokenCache();
                // Spaces are turned back into '+' before decryption, because a '+' sent unencoded
                // in a query string is read as a space.
                string skipTokenId = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
                Microsoft.AspNet.OData.Query.FilterQueryOption filterOption = opts.Filter;
                if (!String.IsNullOrEmpty(skipTokenId))
                {
                    string skipToken;
                    if (!skipTokenId.Contains("|"))
                    {
                        skipToken = skipTokenCache.RetrieveSkipToken(skipTokenId);
                        // On a cache miss, a new GUID takes the key's place, and any next token is
                        // stored under it.
                        if (String.IsNullOrEmpty(skipToken))
                        {
                            skipTokenId = Guid.NewGuid().ToString();
                        }
                    }
                    else
                    {
                        skipToken = skipTokenId;
                        skipTokenId = null;
                    }
                    parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSkipToken(skipToken);
                    // An unparseable token yields an empty result instead of an error.
                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered");
                        return Enumerable.Empty<ProcessValue>();
                    }
                    // A continuation reuses the query stored in the token, so $filter and $sql on
                    // this request are not read.
                    query = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;
                }
                else
                {
                    // The query comes from $filter if present, else from a $sql parameter, else
                    // from plain request parameters, which must supply a tag filter.
                    if (opts.Filter != null)
                    {
                        query = QueryHelper.BuildQuery(this.Request, filterOption);
                        QueryHelper.BuildTagFilterQuery(opts, query);
                    }
                    else if (opts.Filter == null && ElleLix.Historian.OData.QueryHelper.CheckforSQLFilter(this.Request)) //check for $sql
                    {
                        query = QueryHelper.BuildFilterFromSQL(this.Request, opts, ref filterOption);
                        QueryHelper.BuildQueryForSQL(filterOption, query);
                    }
                    else if (opts.Filter == null)
                    {
                        // With no filter of any kind, retrieval defaults to BestFit, and
                        // SetHistorianQueryParameters fills the rest from the request.
                        query = new HistorianQueryParameter()
                        {

                            RetrievalMode = "BestFit",
                        };
                        ElleLix.Historian.OData.QueryHelper.SetHistorianQueryParameters(this.Request, query);
                        // If there is no query param FQN list then no results
                        if (String.IsNullOrWhiteSpace(query.TagFilter))
                        {
                            throw new HttpResponseException(HttpStatusCode.NoContent);
                        }
                        QueryHelper.BuildTagFilterQuery(opts, query);
                        QueryTimeHelper.UpdateQueryDateTime(query, false);
                    }
                }
                // Top is taken from $top only outside the $sql path, which keeps the Top set while
                // building its query.
                if (!ElleLix.Historian.OData.QueryHelper.CheckforSQLFilter(this.Request))
                {
                    query.Top = QueryHelper.PreValidateTop(opts);
                }
                query.Skip = QueryHelper.PreValidateSkip(opts);
                QueryHelper.SetUserQueryOptions(opts, query);
                // The where-clause lookup runs only when skipTokenId is empty, which covers first
                // requests and tokens containing '|'. Cached continuations keep the query from the
                // token as is.
                if (!string.IsNullOrWhiteSpace(query.WhereClause) && string.IsNullOrEmpty(skipTokenId))
                {
                    ITagRepository tagRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
                    if (tagRepository == null)
                    {
                        ElleLixEventSource.Log.Trace("TagRepository is null");
                        return Enumerable.Empty<ProcessValue>();
                    }
                    GetFqnList(query, tagRepository);
                }
                IProcessValueRepository processValueRepo = await RepositoryFactory.GetProcessValueRepositoryAsync(this.User);
                if (processValueRepo == null)
                {
                    ElleLixEventSource.Log.Trace("Process value Repository is null");
                    return Enumerable.Empty<ProcessValue>();
                }
                // parsedSkipToken is null on a first request, so the repository starts from the
                // beginning.
                RepositoryResponse<Models.ProcessValue> rows = await processValueRepo.GetValues(internalCancellationTokenSource.Token, query, parsedSkipToken);
                // The projection is lazy. FromModel runs at the ToArray below, still inside the
                // try, so mapping errors go through the common handler.
                var processValues = rows.Select(v => ProcessValue.FromModel(v, query));

                skipTokenCache = CacheFactory.GetSkipTokenCache();
                this.Request.Properties.Add("LicenseViolation", rows.LicenseViolation);
                this.Request.Properties.Add("EnableTimeBasedPagination", rows.EnableTimeBasedPagination);
                // While the repository reports more data, the token is stored under the client's
                // key, or under a new GUID on a first request. Example: page 1 stores under new
                // key g, page 2 arrives with g and overwrites it, and the last page removes g.
                if (!string.IsNullOrEmpty(rows.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }
                    skipTokenCache.StoreSkipToken(skipTokenId, rows.SkipToken);
                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    skipTokenCache.RemoveSkipToken(skipTokenId);
                }
                return processValues.ToArray();
            }
            catch (Exception ex)
            {
                // Every exception goes through the handler, including the Unauthorized and
                // NoContent HttpResponseExceptions thrown above, and the exception it returns is
                // the one thrown.
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving process values");
            }
            finally
            {
                // Cancelling here stops any work still tied to the token once the result has been
                // built or the call has failed.
                internalCancellationTokenSource.Cancel();
                stopwatch.Stop();
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace($"ProcessValue retrieval took {stopwatch.ElapsedMilliseconds} milliseconds.");
            }
        }

        /// <summary>
        /// Returns process values
        /// </summary>
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<ProcessValue>> Post([FromBody] DataQueryParameter dataQueryParameter)
        {
            CancellationTokenSource internalCancellationTokenSource = new CancellationTokenSource();
            internalCancellationTokenSource.CancelAfter(30000);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // Unlike GET, POST takes every parameter from the validated body and has no
                // continuation input.
                var query = ElleLix.Historian.OData.QueryHelper.BuildQuery(dataQueryParameter);

                // An explicit Skip must not be negative.
                if (dataQueryParameter.Skip.HasValue && query.Skip < 0)
                {
                    throw new ArgumentException("Limit must have a non-negative value: Parameter 'Skip'");
                }

                // POST has no ODataQueryOptions argument, so options are built from the request's
                // EDM model and path to reuse BuildTagFilterQuery.
                if (!string.IsNullOrWhiteSpace(dataQueryParameter.TagFilter))
                {
                    query.TagFilter = dataQueryParameter.TagFilter;

                    QueryHelper.BuildTagFilterQuery(
                        new ODataQueryOptions(new ODataQueryContext(this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(ProcessValue), this.Request.ODataProperties().Path), this.Request),
                        query);
                }

                // Without continuation state, a where clause is always turned into tag names here.
                if (!string.IsNullOrWhiteSpace(query.WhereClause))
                {
                    ITagRepository tagRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
                    if (tagRepository == null)
                    {
                        ElleLixEventSource.Log.Trace("TagRepository is null");
                        return Enumerable.Empty<ProcessValue>();
                    }
                    GetFqnList(query, tagRepository);
                }

                IProcessValueRepository processValueRepo = await RepositoryFactory.GetProcessValueRepositoryAsync(this.User);
                if (processValueRepo == null)
                {
                    ElleLixEventSource.Log.Trace("Process value Repository is null");
                    return Enumerable.Empty<ProcessValue>();
                }

                RepositoryResponse<Models.ProcessValue> rows = await processValueRepo.GetValues(internalCancellationTokenSource.Token, query, null);

                // A null response gives an empty result instead of failing in the Take below.
                if (rows == null)
                {
                    return Enumerable.Empty<ProcessValue>();
                }

                // The body's select string is parsed into a SelectExpandClause and placed on the
                // request, so output is projected as for a URL $select.
                if (!string.IsNullOrWhiteSpace(dataQueryParameter.Select))
                {
                    ODataQueryContext context = new ODataQueryContext(
                        this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
                        typeof(ProcessValue),
                        this.Request.ODataProperties().Path);

                    SelectExpandQueryOption selectQueryOption = new SelectExpandQueryOption(
                        dataQueryParameter.Select,
                        string.Empty,
                        context,
                        BuildQueryOptionParser(
                            context,
                            new Dictionary<string, string> { { "$select", dataQueryParameter.Select } }));

                    this.Request.ODataProperties().SelectExpandClause = selectQueryOption.SelectExpandClause;
                    // The raw select text is also stored under "select" for later stages of the
                    // request.
                    this.Request.Properties.Add("select", dataQueryParameter.Select);
                }

                // Take caps the output at query.Top. Example: Top 100 with 250 rows returns 100,
                // and Top 0 returns nothing.
                var processValues = rows.AsEnumerable().Take(query.Top).Select(v => ProcessValue.FromModel(v, query));

                var skipTokenCache = CacheFactory.GetSkipTokenCache();
                this.Request.Properties.Add("LicenseViolation", rows.LicenseViolation);
                this.Request.Properties.Add("EnableTimeBasedPagination", rows.EnableTimeBasedPagination);

                // A fresh GUID is made for each token, since POST never receives an existing key
                // to reuse or remove.
                if (!string.IsNullOrEmpty(rows.SkipToken))
                {
                    var newSkipToken = Guid.NewGuid().ToString();
                    skipTokenCache.StoreSkipToken(newSkipToken, rows.SkipToken);
                    this.Request.Properties.Add("SkipToken", newSkipToken);
                }

                // "top" is recorded only when the body gave Top explicitly.
                if (dataQueryParameter.Top.HasValue)
                {
                    this.Request.Properties.Add("top", dataQueryParameter.Top.Value);
                }

                return processValues.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving process values");
            }
            finally
            {
                internalCancellationTokenSource.Cancel();
                stopwatch.Stop();
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace($"ProcessValue retrieval took {stopwatch.ElapsedMilliseconds} milliseconds.");
            }
        }

        /// <summary>
        /// Replaces query.FullyQualifiedTagNames with the union of the tags matching WhereClause
        /// and the names already listed, then enforces the tag limit. Example: the where clause
        /// matches A, B, C and the query lists C, D, so the result is A, B, C, D, which is four
        /// names. The tag lookup asks for at most MaxTop tags and only their FQN. A count above
        /// MaxTagsAllowedInQueries fails with 412 PreconditionFailed and a message that names the
        /// limit.
        /// </summary>
        private static void GetFqnList(HistorianQueryParameter query, ITagRepository tagRepository)
        {
            // All tags that match the query parameters
            var tagFilter = new TagRepositoryRequest()
            {
                SelectClause = "FQN",
                IncludeExtendedProperties = true,
                WhereClause = query.WhereClause,
                Top = MaxTop,
            };
            var tagList = tagRepository.GetAllTags(tagFilter).Select(el => el.FQN).ToList();
            if (query.FullyQualifiedTagNames != null && query.FullyQualifiedTagNames.Any())
            {
                tagList.AddRange(query.FullyQualifiedTagNames);
            }
            // Distinct removes names both listed and matched, so a tag is counted once against the
            // limit.
            query.FullyQualifiedTagNames = tagList.Distinct();
            if (query.FullyQualifiedTagNames.Count() > DataQueryParameterValidator.MaxTagsAllowedInQueries)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.PreconditionFailed)
                {
                    Content = new StringContent(string.Format("Query has more than supported '{0}' FQN list", DataQueryParameterValidator.MaxTagsAllowedInQueries))
                });
            }
        }
    }
}
