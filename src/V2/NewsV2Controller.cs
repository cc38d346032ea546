using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Query;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// Provides Weldador APIs for news operations.
    /// </summary>
    public class NewsV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Instantiates entity related configuration.
        /// </summary>
        /// <param name="modelBuilder"> The odata model builder. </param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // modelBuilder is configuring 'News' entity
            var newsType = modelBuilder.EntitySet<News>("News").EntityType;

            // Set 'Id' as primary key as it is the key to identify each news instance
            newsType.HasKey((news) => news.Id);
        }

        /// <summary>
        /// Gets news details based on the user inputs.
        /// <para>Requires authenticated principal</para>
        /// </summary>
        /// <param name="opts">The odata query options</param>
        /// <returns>A <see cref="IEnumerable{News}"/>An enumerable of news</returns>
        /// <response code="400">If the user input is invalid</response>
        /// <response code="401">If the user is not authenticated</response>
        /// <response code="503">If news repository is not found to be configured</response>
        [NewsQueryable()]
        public async Task<IEnumerable<News>?> Get(ODataQueryOptions opts)
        {
            // The source cancels after 30 seconds (30000 ms), but its token is never passed to the
            // repository calls here; it is disposed, with its timer, when the call ends.
            using CancellationTokenSource cancellationTokenSource = new();
            cancellationTokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            RepositoryResponse<News>? response = null;
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // Establish user impersonation
                ImpersonateUser();
                string? skipTokenId = null;
                NewsQueryParameter? queryParameter;
                if (!string.IsNullOrWhiteSpace(opts.RawValues.SkipToken))
                {
                    // A '+' in the token can arrive as a space after query-string decoding, so
                    // spaces are turned back into '+' before decrypting.
                    skipTokenId = ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
                }

                // An empty or null decrypted id means no continuation, so the query is built fresh
                // from the request's filter and options.
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    var skipTokenCache = CacheFactory.GetSkipTokenCache();
                    string? filterQuery = skipTokenCache.RetrieveSkipToken(skipTokenId);
                    queryParameter = QueryHelper.ParseNewsSkipToken(filterQuery);

                    // A token id that does not map back to a stored query yields an empty page
                    // rather than an error.
                    if (queryParameter == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", "");
                        return Array.Empty<News>();
                    }
                }
                else
                {
                    NewsQueryResponse queryResponse = QueryHelper.BuildNewsQuery(Request, opts.Filter, opts);
                    if (queryResponse.OperationStatus != NewsStatus.Success)
                    {
                        throw new HttpResponseException(new HttpResponseMessage(queryResponse.StatusCode) { Content = new StringContent(queryResponse.ErrorMessage!) });
                    }

                    queryParameter = queryResponse.QueryParameter;
                }

                // Check if respository factory is available. If not this would mean that historian configuration is not available currently.
                // Hence return service unavailable [503] to the user in such scenarios.
                if (RepositoryFactory == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                // Create news repository powered by respected data backends.
                INewsRepository? repo = await RepositoryFactory.GetNewsRepositoryAsync(User);
                if (repo == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                // Execute query.
                response = await repo.GetAllNewsAsync(queryParameter);
                if (response != null)
                {
                    var skipCache = CacheFactory.GetSkipTokenCache();
                    if (!string.IsNullOrEmpty(response.SkipToken))
                    {
                        // On the first page a new id is minted; on later pages the caller's id is
                        // reused so one id follows the whole paging chain.
                        if (skipTokenId == null)
                        {
                            skipTokenId = Guid.NewGuid().ToString();
                        }

                        // The cache holds the backend's continuation state under the id, and only
                        // the id is put in Request.Properties, where it is later picked up to
                        // build the next-page link.
                        skipCache.StoreSkipToken(skipTokenId, response.SkipToken);
                        Request.Properties.Add("SkipToken", skipTokenId);
                    }
                    else if (!string.IsNullOrEmpty(skipTokenId))
                    {
                        skipCache.RemoveSkipToken(skipTokenId);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                // Every failure, including the HttpResponseExceptions thrown above, passes through
                // the common handler, which decides the status code returned.
                throw CommonUtil.CommonExceptionHandler(ex, "Exception occured while executing news query");
            }
            finally
            {
                // Undo user impersonation
                UndoImpersonateUser();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("News retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.", "");
            }
        }

        /// <summary>
        /// This is a combined API, which is meant for working on 'News' entity.
        /// <para>Requires authenticated principal</para>
        /// <para>Upserts news with input parameter upsert and Retrieves news with input parameter query </para>
        /// <para> string fqn : A non empty string that represents FQN on which news needs to be associated.</para>
        /// <para> string[] fqns : Array of non empty strings that represents FQNs on which news needs to be associated.</para>
        /// <para>When input parameter "upsert" is Present:</para>
        /// <para>The upsert type can be News, Timezones or Drills (News by default). For news, every given FQN must exist,
        /// each news item gets a newly created news id and the remaining news are stored in the news store.</para>
        /// <para>When input parameter is "query" is present:</para>
        /// <para>Used to retrieve news details after validating the given date time values.</para>
        /// </summary>
        /// <param name="newsPostParameter">A <see cref="NewsPostParameter"/> instance.</param>
        /// <returns>A <see cref="Task{IHttpActionResult}"/>Action result based on the input provided.</returns>
        /// <response code="200">If the user data is valid and operation is successfull.</response>
        /// <response code="207">If the user data is valid but operation is partially successfull.</response>
        /// <response code="400">If the user input is not valid.</response>
        /// <response code="500">If the operation fails.</response>
        /// <response code="401">If the user is not authenticated.</response>
        /// <response code="503">If the news repository is not configured.</response>
        [HttpPost()]
        public async Task<IHttpActionResult> Post([FromBody] NewsPostParameter newsPostParameter)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            NewsResponse response = null!;
            string operationTrace = string.Empty;
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // Establish user impersonation
                ImpersonateUser();

                // Check if respository factory is available. If not this would mean that historian configuration is not available currently.
                // Hence return service unavailable [503] to the user in such scenarios.
                if (RepositoryFactory == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                // Create news repository powered by respected data backends.
                var newsRepository = await RepositoryFactory.GetNewsRepositoryAsync(User);
                if (newsRepository == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                if (newsPostParameter == null)
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("Invalid Post input parameter. Please verify your input") });
                }

                if (newsPostParameter.Upsert != null)
                {
                    NameValueCollection operationInfo = new();
                    response = await ProcessUpsertRequest(newsPostParameter.Upsert, operationInfo, newsRepository);
                    // operationInfo stays empty when the upsert fails before the type is resolved,
                    // giving the trace "Upserting ''".
                    operationTrace = operationInfo.Count > 0 ? operationInfo["OperationType"]! : string.Empty;
                    operationTrace = "Upserting '" + operationTrace + "'";
                }
                else if (newsPostParameter.Query != null)
                {
                    operationTrace = "News retrieval";
                    // The query's date and time values are validated before the repository is
                    // touched; a failure skips the query and is reported below.
                    response = NewsValidator.ValidateDateTime(newsPostParameter.Query);
                    if (response.OperationStatus == NewsStatus.Success)
                    {
                        var queryResponse = await newsRepository.GetAllNewsAsync(newsPostParameter.Query);
                        response = NewsHelper.SuccessResponse;
                        // An empty result leaves the success response's empty News list, which
                        // is written as an empty collection.
                        if (queryResponse != null && queryResponse.Any())
                        {
                            response.News = new List<News>(queryResponse);
                        }
                    }
                }
                else
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("Invalid Post input parameter. Please verify your input") });
                }

                // Partial success is also not Success, so it goes through this path too and is
                // returned as an error response built from the per-item failures.
                if (response.OperationStatus != NewsStatus.Success)
                {
                    var httpResponseMessage = new HttpResponseMessage();
                    if (response.FailedResults == null)
                    {
                        httpResponseMessage.StatusCode = response.StatusCode;
                        httpResponseMessage.Content = new StringContent(response.ErrorMessage!);
                    }
                    else
                    {
                        // With per-item failures the HTTP status is derived from all of them, and
                        // their messages are joined with ';'. For example, three failures "a",
                        // "b", "c" give "a;b;c".
                        httpResponseMessage.StatusCode = NewsHelper.GetResponseStatus(response.FailedResults);
                        string responseMessage = string.Empty;
                        if (response.FailedResults.Any())
                        {
                            int index = 0;
                            int count = response.FailedResults.Count;
                            foreach (var failedResult in response.FailedResults)
                            {
                                responseMessage += failedResult.ErrorMessage;
                                if (count > 1)
                                {
                                    if (++index < count)
                                    {
                                        responseMessage += ";";
                                    }
                                }
                            }
                        }

                        httpResponseMessage.Content = new StringContent(responseMessage);
                    }

                    throw new HttpResponseException(httpResponseMessage);
                }
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Exception occured while performing " + operationTrace + " under news POST Api");
            }
            finally
            {
                // Undo user impersonation
                UndoImpersonateUser();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace(operationTrace + " took " + stopWatch.ElapsedMilliseconds + " milliseconds.", "");
            }

            // This is reached only on success, because every failure above is thrown.
            return ResponseMessage(Request.CreateResponse(response.StatusCode, response.News));
        }

        private async Task<NewsResponse> ProcessUpsertRequest(dynamic upsertData, NameValueCollection operationInfo, INewsRepository newsRepository)
        {
            NewsResponse? response = null;
            try
            {
                // Keys such as "Type" and "Values" match regardless of case, using current-culture
                // comparison.
                Dictionary<string, object> news = new Dictionary<string, object>(upsertData.ToObject<IDictionary<string, object>>(), StringComparer.CurrentCultureIgnoreCase);
                string type = "News";
                if (news.ContainsKey("Type"))
                {
                    type = news["Type"].ToString().Trim();
                }

                if (!news.ContainsKey("Values"))
                {
                    return NewsHelper.GetFailureResponse("Upsert values are missing in the user input", HttpStatusCode.BadRequest);
                }

                // deserialize OData payload
                IList<Dictionary<string, object>>? newsList = JsonConvert.DeserializeObject<IList<Dictionary<string, object>>>(news["Values"].ToString()!);
                if (newsList == null || !newsList.Any())
                {
                    return NewsHelper.GetFailureResponse("Upsert values are missing in the user input", HttpStatusCode.BadRequest);
                }

                // The type name is matched without regard to case, and operationInfo records it
                // only so the caller can name the operation in its trace.
                if (type.Equals("News", StringComparison.InvariantCultureIgnoreCase))
                {
                    operationInfo.Add("OperationType", "News");
                    response = await InternalUpsertNews(newsList, newsRepository);
                }
                else if (type.Equals("Timezones", StringComparison.InvariantCultureIgnoreCase))
                {
                    operationInfo.Add("OperationType", "Timezones");
                    response = await InternalUpsertTimeZones(newsList, newsRepository);
                }
                else if (type.Equals("Drills", StringComparison.InvariantCultureIgnoreCase))
                {
                    operationInfo.Add("OperationType", "Drills");
                    response = await InternalUpsertDrills(newsList, newsRepository);
                }
                else
                {
                    return NewsHelper.GetFailureResponse("Upsert type '" + type + "' is unsupported", HttpStatusCode.BadRequest);
                }
            }
            catch (JsonReaderException invalidJsonEx)
            {
                response = NewsHelper.GetFailureResponse(invalidJsonEx.Message, HttpStatusCode.BadRequest);
            }

            // Every path above either returns early or assigns response, so it is not null here.
            return response!;
        }

        private async Task<NewsResponse> InternalUpsertTimeZones(IList<Dictionary<string, object>> timeZonesList, INewsRepository newsRepository)
        {
            List<NewsTimeZone> timeZones = new();
            foreach (var timeZoneValues in timeZonesList)
            {
                NewsTimeZone newsTimeZone = new();
                if (timeZoneValues.ContainsKey("Country"))
                {
                    newsTimeZone.Country = timeZoneValues["Country"].ToString();
                }

                if (timeZoneValues.ContainsKey("City"))
                {
                    newsTimeZone.City = timeZoneValues["City"].ToString();
                }

                timeZones.Add(newsTimeZone);
            }

            // Each object is mapped using only Country and City; other keys are ignored, and
            // missing keys leave the field unset for the validator to judge.
            NewsResponse? response = NewsValidator.ValidateTimeZones(timeZones);
            if (response.OperationStatus == NewsStatus.Success)
            {
                response = await newsRepository.UpsertTimeZonesAsync(timeZones);
            }

            return response!;
        }

        private async Task<NewsResponse> InternalUpsertDrills(IList<Dictionary<string, object>> newsDrillList, INewsRepository newsRepository)
        {
            List<NewsDrill> drills = new();
            foreach (var drillValues in newsDrillList)
            {
                NewsDrill newsDrill = new();
                // Only StoryID is read from each drill object; a missing key leaves it unset for
                // ValidateDrills.
                if (drillValues.ContainsKey("StoryID"))
                {
                    newsDrill.StoryID = drillValues["StoryID"].ToString();
                }

                drills.Add(newsDrill);
            }

            NewsResponse? response = NewsValidator.ValidateDrills(drills);
            if (response.OperationStatus == NewsStatus.Success)
            {
                response = await newsRepository.UpsertDrillsAsync(drills);
            }

            return response!;
        }

        /// <summary>
        /// "fqns" takes precedence over "fqn" when both are present. "fqns" must hold a JSON array
        /// of strings; a single "fqn" value is wrapped in a one-item list. Null means no FQN was
        /// given.
        /// </summary>
        private static List<string>? RetrieveFqns(IDictionary<string, object?>? news)
        {
            if (news == null || !news.Any())
            {
                return null;
            }

            if (news.ContainsKey("fqns"))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(news["fqns"]!.ToString()!);
            }

            if (news.ContainsKey("fqn"))
            {
                return new List<string> { news["fqn"]!.ToString()! };
            }

            return null;
        }

        private async Task<NewsResponse> InternalUpsertNews(IList<Dictionary<string, object>> newsList, INewsRepository newsRepository)
        {
            ITagRepository? tagRepository = await RepositoryFactory.GetTagRepositoryAsync(User);
            if (tagRepository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            List<News> updateNews = new();
            NewsResponse newsResponse = NewsHelper.SuccessResponse;

            int totalUpsertNewsItems = newsList.Count();

            foreach (var news in newsList)
            {
                News upsertNews = new()
                {
                    Properties = new Dictionary<string, object?>(StringComparer.InvariantCultureIgnoreCase),
                };

                foreach (var pair in news)
                {
                    // Client-supplied ids are discarded because every stored item gets a new GUID
                    // below. Keys containing unsupported characters are also dropped silently.
                    if (pair.Key.Equals("id", StringComparison.InvariantCultureIgnoreCase)
                        || pair.Key.Equals("_id", StringComparison.InvariantCultureIgnoreCase)
                        || NewsValidator.UnsupportedChar.Exists(el => pair.Key.Contains(el)))
                    {
                        continue;
                    }

                    if (pair.Key.Equals("score", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Score is kept out of Properties, and its value must parse as a double or
                        // the conversion throws.
                        upsertNews.Score = Convert.ToDouble(pair.Value.ToString());
                    }
                    else
                    {
                        if (upsertNews.Properties.ContainsKey(pair.Key))
                        {
                            upsertNews.Properties[pair.Key] = pair.Value;
                        }
                        else
                        {
                            upsertNews.Properties.Add(pair.Key, pair.Value);
                        }
                    }
                }

                // The lookup is case-insensitive because Properties was built with an
                // invariant-culture comparer.
                var fqns = RetrieveFqns(upsertNews.Properties);
                if (fqns == null)
                {
                    // A failing item is skipped without stopping the loop; the remaining valid
                    // items are still upserted.
                    UpdateNewsResult(totalUpsertNewsItems, newsResponse, "No FQN exist in user input", HttpStatusCode.BadRequest);
                    continue;
                }

                // Top equals the number of requested FQNs, so a full match returns at most one tag
                // per name and only the FQN column is fetched.
                TagRepositoryRequest? tagRepositoryRequest = new()
                {
                    FullyQualifiedNames = fqns,
                    IncludeExtendedProperties = false,
                    Top = fqns.Count(),
                    SelectClause = "FQN"
                };

                var tags = tagRepository.GetAllTags(tagRepositoryRequest).ToList();
                if (!tags.Any())
                {
                    UpdateNewsResult(totalUpsertNewsItems, newsResponse, "Could not find FQN: '" + string.Join(",", fqns.ToArray()) + "'", HttpStatusCode.BadRequest);
                    continue;
                }

                List<string?> foundFqns = tags.Select(t => t.FQN).Distinct().ToList();
                // Except compares with the default string comparer, so a requested FQN differing
                // only in case from the stored one counts as missing.
                var diffs = fqns.Except(foundFqns);
                if (diffs.Any())
                {
                    UpdateNewsResult(totalUpsertNewsItems, newsResponse, "Could not find FQN: '" + string.Join(",", diffs.ToArray()) + "' ", HttpStatusCode.BadRequest);
                    continue;
                }

                // Each accepted item gets a new id, so posting the same content twice stores two
                // items.
                upsertNews.Id = Guid.NewGuid().ToString();
                // schemaversion and ShowInClientDateTime always overwrite any client-supplied
                // values.
                if (upsertNews.Properties.ContainsKey("schemaversion"))
                {
                    upsertNews.Properties["schemaversion"] = "1.0";
                }
                else
                {
                    upsertNews.Properties.Add("schemaversion", "1.0");
                }

                if (upsertNews.Properties.ContainsKey("ShowInClientDateTime"))
                {
                    upsertNews.Properties["ShowInClientDateTime"] = true;
                }
                else
                {
                    upsertNews.Properties.Add("ShowInClientDateTime", true);
                }

                updateNews.Add(upsertNews);
            }

            // When every item failed, the accumulated failure or partial-success result is
            // returned without calling the repository.
            if (!updateNews.Any())
            {
                return newsResponse;
            }

            // When at least one item is valid, the valid items are upserted; if that succeeds, the
            // per-item failures collected in newsResponse are returned, so they are not lost.
            NewsResponse upsertResponse = await newsRepository.UpsertNewsAsync(updateNews);
            return upsertResponse.OperationStatus == NewsStatus.Success && newsResponse.FailedResults != null ? newsResponse : upsertResponse;
        }

        private static void UpdateNewsResult(int newsItemCount, NewsResponse newsResponse, string? errMessage, HttpStatusCode statusCode)
        {
            // With several items a failure is recorded per item and marks the whole call as
            // partial success. With a single item, that item's error becomes the whole response
            // and the status becomes Failed.
            if (newsItemCount > 1)
            {
                newsResponse.FailedResults ??= new List<NewsResult>();
                newsResponse.FailedResults.Add(new NewsResult() { ErrorMessage = errMessage, StatusCode = statusCode });
                newsResponse.OperationStatus = NewsStatus.PartialSuccess;
            }
            else
            {
                newsResponse.ErrorMessage = errMessage;
                newsResponse.StatusCode = statusCode;
                newsResponse.OperationStatus = NewsStatus.Failed;
            }
        }
    }
}
