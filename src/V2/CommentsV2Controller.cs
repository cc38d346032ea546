/*
 * Serves OData requests on the Comments entity set: a filtered or paged GET, a GET by key, a POST
 * whose JSON body is either a bulk query or a bulk upsert, a PUT that updates one comment by key,
 * and a DELETE by key. Each public action first checks authorization, then does its repository
 * work while impersonating the caller. A failed CommentResponse is turned into an
 * HttpResponseException or an error response, and a finally block undoes impersonation and records
 * the elapsed time. Queries pass through ValidateQuery and then InternalGet, which caches any
 * continuation string returned by the repository under an id and exposes that id as the request's
 * "SkipToken" property. Upserts are parsed from JSON into comment models through CommentFactory
 * validation and processing before CreateOrUpdateCommentRepositoryAsync writes them all in one
 * call. After a successful POST that produced comments, SendToAnalyticsAsync is started to build
 * news stories from newly created local series comments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.Analytics.Models;
using ElleLix.Historian.Models;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.ODataV2.V2;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.DataModel;
using ElleLix.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;
using Comment = ElleLix.Historian.ODataV2.V2.Entities.Comment;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// This controller handles all the odata request on the comments.
    /// </summary>
    public class CommentsV2Controller : ODataControllerBase
    {
        #region Public Methods

        /// <summary>
        /// Configures the entity.
        /// </summary>
        /// <param name="modelBuilder">The modelBuilder.</param>
        public new static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // Registers the entity set name "Comments" with Id as its key; the actions below
            // answer the URLs under this set, and a key in the URL arrives as the string key
            // parameter.
            modelBuilder.EntitySet<Comment>("Comments")
                .EntityType.HasKey(comment => comment.Id);
        }

        /// <summary>
        /// Gets all comments asynchronous.
        /// </summary>
        /// <param name="opts">The options.</param>
        /// <returns>List of comments</returns>
        [CommentQueryable]
        public async Task<IEnumerable<Comment>> Get(ODataQueryOptions opts)
        {
            var cancelTokenSource = new CancellationTokenSource();
            // query timeout is 30 seconds
            cancelTokenSource.CancelAfter(30000);
            // Timing starts before the authorization check, so the recorded duration includes
            // rejected requests as well.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // The request counter is raised before authorization, and the finally block records
            // time and completion on every exit, including the early empty return for a bad skip
            // token.
            HistorianPerformanceCounter.RecordCommentRetrievalRequest();
            IEnumerable<Comment> commentQueryResult = null;
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // query ends up non-null only through one of the two branches below; the third
                // branch throws, so ValidateQuery never sees a null query.
                CommentQueryParameter query = null;
                // Decrypting skipToken
                string skipTokenId = null;
                // Spaces are turned back into '+' before decrypting, because a '+' in a raw query
                // string is decoded as a space; for example, a token sent as "ab+cd" and read as
                // "ab cd" is restored to "ab+cd".
                if (!string.IsNullOrWhiteSpace(opts.RawValues.SkipToken))
                {
                    skipTokenId = ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
                }

                // A decrypted token id takes priority over $filter: the cached continuation string
                // alone rebuilds the query, so $filter, $skip and $top on a follow-up page request
                // are not read.
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    string skipToken = CacheFactory.GetSkipTokenCache().RetrieveSkipToken(skipTokenId);
                    query = QueryHelper.ParseCommentSkipToken(skipToken);
                    // Skiptoken has either been expired or has been tampered.
                    if (query == null)
                    {
                        // An unparseable cached entry yields an empty array instead of an error
                        // response; the finally block still runs and undoes impersonation.
                        ElleLixEventSource.Log.Trace("Skip token tampered", string.Empty);
                        return new Entities.Comment[0];
                    }
                }
                else if (opts.Filter != null)
                {
                    // BuildCommentQuery converts the $filter option into a CommentQueryParameter;
                    // on failure, its status code and message become the HTTP response.
                    var response = QueryHelper.BuildCommentQuery(opts.Filter);
                    if (response.OperationStatus != CommentStatus.Success)
                    {
                        // The builder's own status code is used, so a filter error is not
                        // necessarily a 400.
                        throw new HttpResponseException(new HttpResponseMessage(response.StatusCode)
                        {
                            Content = new StringContent(response.ErrorMessage)
                        });
                    }
                    query = response.QueryParameter;
                    // $skip and $top are pre-validated and copied onto the parameter only in the
                    // filter path; pages reached by skip token take their position from the cached
                    // string.
                    query.Skip = QueryHelper.PreValidateSkip(opts);
                    query.Top = QueryHelper.PreValidateTop(opts);
                }
                else
                {
                    // A request with neither a skip token nor a $filter is answered with a 204 No
                    // Content exception instead of returning every comment; like every exception
                    // here, it passes through CommonUtil.CommonExceptionHandler before leaving the
                    // method.
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                // Validation runs for both paths, so a query rebuilt from a skip token must still
                // name a supported comment type.
                var queryResult = ValidateQuery(query);
                if (queryResult.OperationStatus != CommentStatus.Success)
                {
                    throw new HttpResponseException(new HttpResponseMessage(queryResult.StatusCode)
                    {
                        Content = new StringContent(queryResult.ErrorMessage)
                    });
                }

                // Passing skipTokenId lets InternalGet store the next continuation under the same
                // id, or remove the entry once the last page is reached.
                var comments = await InternalGet(query, skipTokenId);

                if (comments != null)
                {
                    // Select is deferred, so FromModel runs only when the OData formatter
                    // enumerates the result; a null repository result leaves commentQueryResult
                    // null.
                    commentQueryResult = comments.Select(Comment.FromModel);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the HttpResponseExceptions thrown above on purpose,
                // is handed to CommonExceptionHandler, and the exception it returns is the one
                // thrown.
                throw CommonUtil.CommonExceptionHandler(
                    ex,
                    "Exception occured while executing comment query");
            }
            finally
            {
                // UndoImpersonateUser is called even on paths that never reached ImpersonateUser,
                // such as an unauthorized request or a rejected filter.
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Comment retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
                HistorianPerformanceCounter.RecordCommentRetrievalTime(stopwatch.Elapsed);
                HistorianPerformanceCounter.RecordCommentRetrieval();
            }

            return commentQueryResult;
        }

        /// <summary>
        /// Gets the comment based on specified id
        /// </summary>
        /// <param name="key">comment id</param>
        /// <returns></returns>
        public async Task<Comment> Get([FromODataUri] string key)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // The by-key lookup shares the retrieval counters with the filtered query, so both
            // contribute to the same request, time and completion figures.
            HistorianPerformanceCounter.RecordCommentRetrievalRequest();
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            // query timeout is 30 seconds
            cancelTokenSource.CancelAfter(30000);

            // commentEntity stays null only if an exception is thrown, and that case rethrows, so
            // a normal return always carries a comment.
            Comment commentEntity = null;
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // The repository is resolved for this.User before ImpersonateUser is called; a
                // null repository is reported as 503 Service Unavailable.
                var repo = await this.GetCommentRepository();

                if (repo == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                this.ImpersonateUser();

                // The token source created above is passed here, so the lookup is cancelled if it
                // runs past 30 seconds.
                var comment = await repo.GetCommentByIdAsync(key, cancelTokenSource.Token);
                if (comment == null)
                {
                    // A missing id becomes a 404 whose body echoes the requested key, e.g.
                    // "Comment document id: abc doesn't exist".
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound)
                    {
                        Content = new StringContent(string.Format("Comment document id: {0} doesn't exist", key))
                    });
                }

                if (comment != null)
                {
                    commentEntity = Comment.FromModel(comment);
                }
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(
                    ex,
                    "Exception occured while executing an comment query");
            }
            finally
            {
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Comment retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
                HistorianPerformanceCounter.RecordCommentRetrievalTime(stopwatch.Elapsed);
                HistorianPerformanceCounter.RecordCommentRetrieval();
            }
            // The returned entity uses the default OData serialization for this action; no $select
            // narrowing is applied here.
            return commentEntity;
        }

        /// <summary>
        /// Provides in bulk upsert and queries
        /// </summary>
        /// <returns> Constructed ActionResult</returns>
        public async Task<IEnumerable<Comment>> Post()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // The list starts empty, so a successful query that matches nothing, or an upsert that
            // returns no models, produces an empty collection rather than null.
            List<Comment> commentEntityList = new List<Comment>();
            // operation stays empty unless the body named a query or an upsert and processing
            // returned normally, in which case the finally block records no operation counters.
            string operation = String.Empty;
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                ImpersonateUser();
            
                // The whole body is read as a single string; ProcessRequestContent parses it and
                // writes the chosen operation into operationInfo under "Operation".
                var stringContent = this.Request.Content.ReadAsStringAsync().Result;
                var operationInfo = new NameValueCollection();
                CommentResponse result = await ProcessRequestContent(stringContent, operationInfo);
                // operationInfo is read only after processing returns; if processing throws, this
                // line is skipped and operation remains empty.
                operation = operationInfo.Count > 0 ? operationInfo["Operation"] : String.Empty;

                // The response status comes from the processing result, so a failure keeps the
                // status chosen deeper down (400, 500 or a repository code).
                var responseMessage = new HttpResponseMessage(result.StatusCode);
                if (result.OperationStatus != CommentStatus.Success)
                {
                    if (result.FailedResults == null)
                    {
                        responseMessage.Content = new StringContent(result.ErrorMessage);
                    }
                    else
                    {
                        // When per-item failures are listed, only the first failure's message is
                        // sent to the client.
                        responseMessage.Content = new StringContent(result.FailedResults.FirstOrDefault().ErrorMessage);
                    }
                    throw new HttpResponseException(responseMessage);
                }

                if (result.Comments != null)
                {
                    foreach (var comment in result.Comments)
                    {
                        // Entities whose conversion returns null are dropped, so the response can
                        // hold fewer items than result.Comments.
                        Entities.Comment entity = Entities.Comment.FromModel(comment);
                        if (entity != null)
                        {
                            commentEntityList.Add(entity);
                        }
                    }

                    // The news repository is resolved for both operations; for a query,
                    // SendToAnalyticsAsync does nothing because it only acts on "upsert".
                    var newsRepository = await this.RepositoryFactory.GetNewsRepositoryAsync(this.User);
                    if (newsRepository != null)
                    {
                        // The task is started and not awaited, so the POST response does not wait
                        // for story building; exceptions inside it are caught and logged by
                        // SendToAnalyticsAsync itself.
                        this.SendToAnalyticsAsync(operation, newsRepository, result).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(
                    ex,
                    "Exception occured while performing " + operation + " comments in POST call");
            }
            finally
            {
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Adding comments took " + stopwatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
                // Counters are split by operation: "query" counts as a retrieval, "upsert" as an
                // upsert, and an empty operation records only the trace line.
                if (operation.Equals("query"))
                {
                    HistorianPerformanceCounter.RecordCommentRetrievalRequest();
                    HistorianPerformanceCounter.RecordCommentRetrievalTime( stopwatch.Elapsed);
                    HistorianPerformanceCounter.RecordCommentRetrieval();
                }
                else if (operation.Equals("upsert"))
                {
                    HistorianPerformanceCounter.RecordCommentUpsertRequest();
                    HistorianPerformanceCounter.RecordCommentUpsertTime(stopwatch.Elapsed);
                    HistorianPerformanceCounter.RecordCommentUpsert();
                }
            }
            // For an upsert, the returned entities are those built from the request, shaped by the
            // $select set in ProcessUpsert.
            return commentEntityList;
        }

        /// <summary>
        /// Updates comment 
        /// </summary>
        /// <param name="key">comment id</param>
        /// <returns></returns>
        public async Task<IHttpActionResult> Put([FromODataUri] string key)
        {
            // This token source is not passed to InternalPut, which creates its own 30-second
            // token for the repository upsert.
            var cancelTokenSource = new CancellationTokenSource();
            cancelTokenSource.CancelAfter(30000);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // PUT is counted as an upsert request, even before authorization is checked.
            HistorianPerformanceCounter.RecordCommentUpsertRequest();
            try
            {
                if (!IsUserAuthorized())
                { 
                    throw new HttpResponseException(HttpStatusCode.Unauthorized); 
                }

                // An empty key is rejected with 400 before any repository or body work.
                if (string.IsNullOrEmpty(key))
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                    {
                        Content = new StringContent("Document Id is missing")
                    });                
                }

                // This early lookup makes an unavailable store return 503 before the body is
                // parsed; CreateOrUpdateCommentRepositoryAsync resolves the repository again for
                // the write.
                var repository = await this.GetCommentRepository();

                if (repository == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                this.ImpersonateUser();

                // The body is expected to be an object with "Type" and "Values"; InternalPut
                // parses it and builds the comment with operation Update.
                var requestContent = this.Request.Content.ReadAsStringAsync().Result;
                CommentResponse response = await InternalPut(key, requestContent);

                // Unlike the thrown errors above, these failures are returned as response messages
                // and so do not pass through CommonExceptionHandler.
                if (response.OperationStatus != CommentStatus.Success)
                {
                    var output = new HttpResponseMessage(response.StatusCode);
                    if (response.FailedResults == null)
                    {
                        output.Content = new StringContent(response.ErrorMessage);
                        return base.ResponseMessage(output);
                    }
                    output.Content = new StringContent(response.FailedResults.FirstOrDefault().ErrorMessage);
                    return base.ResponseMessage(output);
                }

                // Limits the serialized reply to the identifying and timestamp fields, so the
                // client gets back the stored id and dates rather than the whole comment.
                string selectProperties = "Id, FQN, DateTime, DateCreated, DateModified";
                this.UpdateSelectClause(selectProperties);
                // The first comment is the one InternalPut built from the body, with its Id
                // replaced by the key from the URL.
                Comment comment = Comment.FromModel(response.Comments.FirstOrDefault());
                return base.Ok(comment);
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(
                    ex,
                    "Exception occured in updating comment in PUT call");
            }
            finally
            {
                // Elapsed time and completion are recorded even when the update failed or was
                // unauthorized.
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Updating an comment took " + stopwatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
                HistorianPerformanceCounter.RecordCommentUpsertTime(stopwatch.Elapsed);
                HistorianPerformanceCounter.RecordCommentUpsert();
            }            
        }

        /// <summary>
        /// Deletes comment based on id 
        /// </summary>
        /// <param name="key">comment id</param>
        /// <returns></returns>
        public async Task<IHttpActionResult> Delete([FromODataUri] string key)
        {
            // DELETE records only a trace line, with no performance counters.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            // query timeout is 30 seconds
            cancelTokenSource.CancelAfter(30000);
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // The repository is resolved before impersonation, as in the other actions, and a
                // null repository is reported as 503.
                var repo = await this.GetCommentRepository();

                if (repo == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                this.ImpersonateUser();

                // A single key is wrapped in a list because the repository deletes a collection of
                // ids; no check is made here for an empty key.
                var commentIds = new List<string>() { key };

                var response = await repo.DeleteCommentsAsync(commentIds, cancelTokenSource.Token);

                // The repository's status code is used for success and failure alike, so the
                // success body may accompany a code other than 200.
                HttpResponseMessage output = new HttpResponseMessage(response.StatusCode);

                if (response.OperationStatus == CommentStatus.Success)
                {
                    output.Content = new StringContent("Deleted comments successfully");
                    return base.ResponseMessage(output);
                }
                if (response.FailedResults == null)
                {
                    output.Content = new StringContent(response.ErrorMessage);
                    return base.ResponseMessage(output);
                }
                // When per-item failures are listed, only the first message is returned, matching
                // Post and Put.
                output.Content = new StringContent(response.FailedResults.FirstOrDefault().ErrorMessage);
                return base.ResponseMessage(output);
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(
                    ex,
                    "Exception occured in deleting comments");
            }
            finally
            {
                // Impersonation is undone on every exit, including the early returns of the
                // response messages above.
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Deleting comments took " + stopwatch.ElapsedMilliseconds + " milliseconds.", string.Empty);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks the type and its parameters
        /// </summary>
        /// <param name="query">The query parameter.</param>
        private static CommentQueryResponse ValidateQuery(CommentQueryParameter query)
        {
            // Both the GET path and the bulk query path rely on this check; a query without a type
            // is rejected with 400.
            if (string.IsNullOrEmpty(query.Type))
            {
                return CommentHelper.GetFailureQueryResponse(
                    "Missing comment type in the query parameter",
                    HttpStatusCode.BadRequest);
            }

            CommentType commentType;
            // The type is matched case-insensitively against CommentType names, so "series" and
            // "SERIES" both parse to CommentType.Series.
            if (!Enum.TryParse(query.Type, true, out commentType))
            {
                return CommentHelper.GetFailureQueryResponse(
                    string.Format("Type: '{0}' is not supported", query.Type),
                    HttpStatusCode.BadRequest);
            }

            // Rules specific to each type are delegated to CommentFactory, and its message and
            // status code are passed through unchanged.
            var validateResponse = CommentFactory.ValidateQuery(commentType, query);
            if (validateResponse.OperationStatus != CommentStatus.Success)
            {
                return CommentHelper.GetFailureQueryResponse(validateResponse.ErrorMessage, validateResponse.StatusCode);
            }

            // Validation returns a response object instead of throwing, so each caller chooses how
            // to report a failure.
            return CommentHelper.SuccessQueryResponse;
        }

        /// <summary>
        /// Creates or updates the Comments based on the request.
        /// </summary>
        /// <param name="type">input type.</param>
        /// <param name="operation">operation of upsert.</param>
        /// <param name="commentValue">input object values.</param>
        /// <returns>Response of the operation.</returns>
        private static CommentResponse CreateOrUpdateComment(
            CommentType type,
            CommentOperation operation,
            dynamic commentValue)
        {
            // operation is passed by ref, so Validate may change it, and Process then receives
            // whatever value Validate left.
            CommentResponse result = CommentFactory.Validate(type, ref operation, commentValue);
            if (result.OperationStatus != CommentStatus.Success)
            {
                return result;
            }

            result = CommentFactory.Process(type, operation, commentValue);
            if (result.OperationStatus != CommentStatus.Success)
            {
                return result;
            }

            // A successful Process that produced no comments is turned into a 500 failure, so
            // callers can rely on at least one comment whenever this method succeeds.
            if (!result.Comments.Any())
            {
                result = CommentHelper.GetFailureResponse(
                        "Error in CreateOrUpdateComments",
                        HttpStatusCode.InternalServerError);

                return result;
            }

            return result;
        }

        /// <summary>
        ///  This function sends the story card payload to the
        ///  Analytics api/news
        /// </summary>
        /// <param name="operation">String operation.</param>
        /// <param name="newsRepository">INewsRepository object.</param>
        /// <param name="result">CommentResponse object.</param>
        private async Task SendToAnalyticsAsync(string operation, INewsRepository newsRepository, CommentResponse result)
        {
            try
            {
                // Only story cards for upserting series comments will be sent to analytics
                if (operation.Equals("upsert"))
                {
                    // Both repositories are resolved for the posting user; a missing tag
                    // repository ends story building with only a trace line.
                    var tagRepository = await this.RepositoryFactory.GetTagRepositoryAsync(this.User);

                    if (tagRepository == null)
                    {
                        ElleLixEventSource.Log.Trace("TagRepository doesn't exist", string.Empty);
                        return;
                    }
                    var processValuesRepository = await this.RepositoryFactory.GetProcessValueRepositoryAsync(this.User);

                    // Only comments that are not updates, have shared mode Local and have type
                    // Series produce stories; each comparison uses the enum's exact name string.
                    IEnumerable<ElleLix.Historian.Models.Comment> seriesComments =
                        result.Comments.Where(c => !c.Update && (c.SharedMode == CommentSharedMode.Local.ToString()) && (c.Type == CommentType.Series.ToString()));

                    var newsItems = new List<News>();
                    foreach (var comment in seriesComments)
                    {
                        // Comments without both "FQN" and "DateTime" in their dynamic properties
                        // are skipped without a log entry.
                        if (comment.DynamicProperties.TryGetValue("FQN", out var fqn) &&
                            comment.DynamicProperties.TryGetValue("DateTime", out var dateTimeObj))
                        {
                            // The FQN is read with "as", so a non-string value becomes null, and
                            // the lookup and story below then use a null name.
                            string fqnString = fqn as string;
                            List<string> fqnList = new List<string> { fqnString };
                            // Looks up the single FQN, asking only for the FQN field; Top is 1
                            // because the list holds one name.
                            var query = new TagRepositoryRequest()
                            {
                                Top = fqnList.Count(),
                                FullyQualifiedNames = fqnList,
                                IncludeExtendedProperties = false,
                                SelectClause = "FQN"
                            };

                            var existingTags = tagRepository.GetAllTags(query).ToList();
                            // A comment on an unknown tag is traced and skipped, and no story is
                            // built for it.
                            if (!existingTags.Any())
                            {
                                ElleLixEventSource.Log.Trace("Upsert news operation could not find FQN '" + fqnString + "'", string.Empty);
                                continue;
                            }

                            // Properties are added with Dictionary.Add, so each key can appear
                            // only once per story.
                            var newsItem = new News();
                            newsItem.Properties = new Dictionary<string, object>();
                            newsItem.Properties.Add("fqns", fqnList);
                            newsItem.Properties.Add("fqn", fqnString);
                            newsItem.Properties.Add("drill_fqn", fqnList);
                            newsItem.Properties.Add("primaryFqn", fqnString);
                            newsItem.Properties.Add("algorithm", "comment");
                            newsItem.Properties.Add("author", "MH");

                            // reportedDatetime and datetime use the time the story is sent, not
                            // the comment's own time.
                            var sendDatetime = DateTime.UtcNow;
                            newsItem.Properties.Add("reportedDatetime", sendDatetime.ToNewsFormat());
                            newsItem.Properties.Add("datetime", sendDatetime.ToNewsFormat());

                            // The stored DateTime value is cast to DateTimeOffset; any other type
                            // throws here, and the outer catch then abandons every story in this
                            // batch, including ones already built.
                            var dateTime = (DateTimeOffset)dateTimeObj;
                            // source is the text before the first dot, e.g. "PlantA.Unit1.Temp"
                            // gives "PlantA"; a name without a dot is used whole.
                            newsItem.Properties.Add("source", fqnString?.Split('.')[0]);
                            newsItem.Properties.Add("state", "high");
                            newsItem.Properties.Add("chartType", "line");
                            newsItem.Properties.Add("units", "None");
                            // The news window is the single comment instant, while the plotted
                            // range spans one hour on each side; for a comment at 10:00 UTC,
                            // startTime is 09:00 and endTime is 11:00.
                            newsItem.Properties.Add("news_starttime", dateTime.UtcDateTime.ToNewsFormat());
                            newsItem.Properties.Add("news_endtime", dateTime.UtcDateTime.ToNewsFormat());
                            newsItem.Properties.Add("startTime", dateTime.UtcDateTime.AddHours(-1).ToNewsFormat());
                            newsItem.Properties.Add("endTime", dateTime.UtcDateTime.AddHours(1).ToNewsFormat());

                            // The comment's text and location are copied verbatim into the story
                            // properties.
                            newsItem.Properties.Add("user_comment", comment.Text);
                            newsItem.Properties.Add("ShowInClientDateTime", true);
                            newsItem.Properties.Add("location", comment.Location);
                            newsItem.Score = 1;

                            // The value query covers the same two-hour window; Resolution is
                            // 7,200,000 ms divided by 300, which gives 24,000.
                            var historianParameter = new HistorianQueryParameter()
                            {
                                EndTime = dateTime.AddHours(1),
                                StartTime = dateTime.AddHours(-1),
                                FullyQualifiedTagNames = fqnList,
                                RetrievalMode = "BestFit",
                                Resolution = ((dateTime.AddHours(1) - dateTime.AddHours(-1)).TotalMilliseconds) / 300,
                                QualityRule = "EXTENDED",
                                Version = "Latest",
                            };

                            // Each retrieved sample becomes a "good" point carrying its own
                            // timestamp and value.
                            var processValues = (await processValuesRepository.GetValues(historianParameter)).Select(processValue =>
                                new AnalyticsDataPoint
                                {
                                    State = "good",
                                    Timestamp = processValue.DateTime,
                                    Value = processValue.Value
                                })
                                .ToList();

                            // If single value was retrieved, two new data points (with the peak to end the pulse)
                            // will be created to enable the UI to plot a single value sample as a pulse shape (2nd/3rd points are swapped)
                            if (processValues.Count() == 1)
                            {
                                // 1. initial/start point (with timestamp 1 hr before comment datetime) is duplicated value with "good" state
                                // 2. second /end point (with timestamp 1 hr after comment datetime, back to current time in future case as needed) is added using initial value with "good" state
                                //      and as the end after pulse
                                // 3. third/peak point (with comment's datetime) is added using initial point and "bad" state
                                processValues.Add(new AnalyticsDataPoint
                                {
                                    State = "good",
                                    Timestamp = dateTime.AddHours(1) > DateTimeOffset.UtcNow ? DateTimeOffset.UtcNow.DateTime: dateTime.AddHours(1).UtcDateTime,
                                    Value = processValues[0].Value
                                });
                                // For example, with one sample at 09:12, a comment at 10:00 and
                                // the current time 10:30, the list becomes 09:12 good, 10:30 good,
                                // 10:00 bad; the first point keeps the sample's own timestamp.
                                processValues.Add(new AnalyticsDataPoint
                                {
                                    State = "bad",
                                    Timestamp = dateTime.UtcDateTime,
                                    Value = processValues[0].Value
                                });
                            }

                            var analyticsNewsRequest = new AnalyticsApiNewsRequest();
                            foreach (var data in processValues)
                            {
                                // analyticsNewsRequest is created per comment, so each story is
                                // built from its own tag's points only.
                                analyticsNewsRequest.Data.Add(data);
                            }

                            // Runs after all points, including the added ones, are in the request,
                            // and receives the comment's UTC instant.
                            AnalyticsDataPoint.ChangeStateForCloser(analyticsNewsRequest.Data, dateTime.UtcDateTime);
                            // Each story gets a fresh GUID, so upserting the same comment again
                            // produces a separate story.
                            newsItem.Id = System.Guid.NewGuid().ToString();
                            newsItem.Properties.Add("schemaversion", "1.0");
                            // schemaversion is added before BuildV1StoryComment, which receives
                            // the collected points for this comment.
                            NewsHelper.BuildV1StoryComment(newsItem, analyticsNewsRequest.Data);
                            newsItems.Add(newsItem);
                        }

                    }

                    // Send the request to the analytics api
                    var upsertResponse = await newsRepository.UpsertNewsAsync(newsItems);
                    // The news upsert is called even when no comment qualified and newsItems is
                    // empty; either outcome is only logged and never reaches the POST caller.
                    if (upsertResponse.OperationStatus != NewsStatus.Success)
                    {
                        ElleLixEventSource.Log.Error("Failed to send news story", string.Empty);
                    }
                    else
                    {
                        ElleLixEventSource.Log.Trace("Successfully send a news", string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged with its full text and then swallowed, because no
                // caller awaits this task.
                ElleLixEventSource.Log.Error(string.Format("Exception occured when sending a news story\r\n{0}", ex), string.Empty);
            }
        }

        /// <summary>
        /// Updates the comment
        /// </summary>
        /// <param name="id">Comment Id</param>
        /// <param name="requestContent"> Content of update comment request</param>
        /// <returns>CommentResponse</returns>
        private async Task<CommentResponse> InternalPut(
            string id,
            string requestContent)
        {
            // result is reassigned at every step, and the first failure is returned as it stands.
            CommentResponse result = null;

            // Parse input as dictionary object
            dynamic comment = JsonConvert.DeserializeObject(requestContent);
            // Top-level keys are matched with OrdinalIgnoreCase, so "type" and "TYPE" both find
            // Type.
            Dictionary<string, object> values = new Dictionary<string, object>(comment.ToObject<IDictionary<string, object>>(), StringComparer.OrdinalIgnoreCase);
            var type = values.ContainsKey("Type") ? values["Type"].ToString() : string.Empty;
            // Values is turned into JSON text here and parsed again below, so it may be any JSON
            // value that CommentFactory accepts.
            dynamic commentValues = values.ContainsKey("Values") ? values["Values"].ToString() : null;

            if (string.IsNullOrEmpty(type) || (commentValues == null))
            {
                result = CommentHelper.GetFailureResponse(
                        "Either 'Type' or 'Values' property is missing",
                        HttpStatusCode.BadRequest);

                return result;
            }

            CommentType commentType;
            // Type names are matched case-insensitively, as in ValidateQuery.
            if (!Enum.TryParse(type, true, out commentType))
            {
                result = CommentHelper.GetFailureResponse(
                        string.Format("Comment Type: '{0}' is not supported", type),
                        HttpStatusCode.BadRequest);
                return result;
            }

            dynamic objValues = JsonConvert.DeserializeObject(commentValues.ToString());
            // PUT builds its model with operation Update, whereas the bulk upsert path starts from
            // Create.
            result = CreateOrUpdateComment(commentType, CommentOperation.Update, objValues);
            if (result.OperationStatus != CommentStatus.Success)
            {
                return result;
            }

            // Since OData doesn't send the Id of Comment on PUT, we set it here
            result.Comments.FirstOrDefault().Id = id;
            // This fresh token is given to the repository upsert, so the write is cancelled after
            // 30 seconds.
            var cancelTokenSource = new CancellationTokenSource();
            // query timeout is 30 seconds
            cancelTokenSource.CancelAfter(30000);
            // Held so that the success branch below can put the built models back on the
            // repository's response.
            var updateComments = result.Comments;
            result = await this.CreateOrUpdateCommentRepositoryAsync(result.Comments, cancelTokenSource.Token);
            // Since it doesn't return Comments(PUT performs upsert and doesn't return entity because of OData limitation),we manually assign it here
            if (result.OperationStatus == CommentStatus.Success)
            {
                // On failure, the repository response is returned without comments, and Put then
                // reports its error message.
                result.Comments = updateComments;
            }
            return result;
        }

        /// <summary>
        /// Performs the actual query process.
        /// </summary>
        /// <param name="requestContent">Request content</param>
        /// <param name="operationInfo">Operation name</param>
        /// <returns>A response consisting of the status of the operation and the corresponding results.</returns>
        private async Task<CommentResponse> ProcessRequestContent(string requestContent, NameValueCollection operationInfo)
        {
            CommentResponse result = null;

            try
            {
                dynamic comment = JsonConvert.DeserializeObject(requestContent);
                // Here the keys are compared with CurrentCultureIgnoreCase, so "Query" or "UPSERT"
                // also match; when both are present, the query branch wins.
                Dictionary<string, object> values = new Dictionary<string, object>(comment.ToObject<IDictionary<string, object>>(), StringComparer.CurrentCultureIgnoreCase);

                // Is this a bulk query or an upsert?
                if (values.ContainsKey("query"))
                {
                    // The operation name is recorded before processing runs, but Post reads it
                    // only after this method returns.
                    operationInfo.Add("Operation", "query");
                    result = await this.ProcessBulkQuery(values);
                }
                else if (values.ContainsKey("upsert"))
                {
                    operationInfo.Add("Operation", "upsert");
                    result = await this.ProcessUpsert(values);
                }
                else
                {
                    // A body with neither property gets a 400, and operationInfo stays empty, so
                    // no counters are recorded.
                    result = CommentHelper.GetFailureResponse(
                    "Either Upsert or Query property should exist in the request",
                    HttpStatusCode.BadRequest);
                }
            }
            catch (JsonReaderException invalidJsonEx)
            {
                result = CommentHelper.GetFailureResponse(
                invalidJsonEx.Message,
                HttpStatusCode.BadRequest);
            }

            // result is set on every path through the try block and the catch, so it is never null
            // when this method returns normally.
            return result;

        }

        /// <summary>
        /// Handles the "upsert" property: each item must carry Type and Values,
        /// BulkCreateOrUpdateComments builds all the models, and only when every item succeeds are
        /// they written in a single repository call.
        /// </summary>
        private async Task<CommentResponse> ProcessUpsert(Dictionary<string, object> commentValuesDict)
        {
            CommentResponse result;
            dynamic upsert = commentValuesDict["upsert"];
            // A null value under "upsert" is rejected with 400 before any item is read.
            if (upsert == null)
            {
                result = CommentHelper.GetFailureResponse("Upsert property doesn't have valid input", HttpStatusCode.BadRequest);
                return result;
            }

            // A failure in any item returns here, so nothing from the batch is written.
            result = this.BulkCreateOrUpdateComments(upsert);
            if (result.OperationStatus != CommentStatus.Success)
            {
                return result;
            }

            var cancelTokenSource = new CancellationTokenSource();
            // query timeout is 30 seconds
            cancelTokenSource.CancelAfter(30000);
            // Held because the repository response does not carry the models back; they are
            // restored only on success.
            var createOrUpdateComments = result.Comments;
            result = await this.CreateOrUpdateCommentRepositoryAsync(result.Comments, cancelTokenSource.Token);
            // Since it doesn't return Comments (we don't wanted to clutter the json),we manually assign it here
            if (result.OperationStatus == CommentStatus.Success)
            {
                result.Comments = createOrUpdateComments;
            }

            // The $select narrowing is applied whether or not the write succeeded, and Post
            // serializes the returned entities with it.
            string selectProperties = "Id, FQN, DateTime, DateCreated, DateModified";
            this.UpdateSelectClause(selectProperties);
            return result;
        }

        /// <summary>
        /// Performs query comment
        /// </summary>
        /// <param name="bulkQueryDict">Bulk query content dictionary</param>
        /// <returns>Comment response object</returns>
        private async Task<CommentResponse> ProcessBulkQuery(Dictionary<string, object> bulkQueryDict)
        {
            // JSON shape errors raised while converting the query are caught below and reported as
            // 400.
            CommentResponse result = null;

            try
            {

                dynamic query = bulkQueryDict["query"];
                if (query == null)
                {
                    result = CommentHelper.GetFailureResponse("Query property doesn't have valid input", HttpStatusCode.BadRequest);
                    return result;
                }

                // The query object is serialized back to text and deserialized into
                // CommentQueryParameter, so any field not in that class is ignored.
                var queryParams = JsonConvert.DeserializeObject<CommentQueryParameter>(bulkQueryDict["query"].ToString());
                if (queryParams == null)
                {
                    return CommentHelper.GetFailureResponse("Query doesn't has valid input", HttpStatusCode.BadRequest);
                }

                // Update DateBegin and DateEnd based on DateTimeBegin and DateTimeEnd
                QueryHelper.UpdateCommentQueryDateTime(queryParams);
                var queryResult = ValidateQuery(queryParams);
                if (queryResult.OperationStatus != CommentStatus.Success)
                {
                    // The validation status code is kept, so a type error reaches the client as
                    // 400.
                    result = CommentHelper.GetFailureResponse(queryResult.ErrorMessage, queryResult.StatusCode);
                    return result;
                }

                // A client-supplied Select list is joined with commas and applied as $select, e.g.
                // ["Id","Text"] becomes "Id,Text"; without it, the default serialization is used.
                if (queryParams.Select != null && queryParams.Select.Any())
                {
                    string selectProperties = string.Join(",", queryParams.Select);
                    UpdateSelectClause(selectProperties);
                }

                // No skip token id is passed, so when the repository returns a continuation,
                // InternalGet creates a new GUID id and adds it to the request properties.
                var comments = await InternalGet(queryParams);

                result = CommentHelper.SuccessResponse;

                if (comments != null && comments.Any())
                {
                    // Comments stay unset when nothing matched, and Post then returns its empty
                    // list.
                    result.Comments = new List<ElleLix.Historian.Models.Comment>(comments);
                }

                return result;
            }
            catch (JsonSerializationException invalidJsonEx)
            {
                result = CommentHelper.GetFailureResponse(
                invalidJsonEx.Message,
                HttpStatusCode.BadRequest);
                return result;
            }
        }


        /// <summary>
        /// Creates or updates comments based on commandValues 
        /// </summary>
        /// <param name="commentValues">Comment key value pairs</param>
        /// <returns>CommentResponse</returns>
        private CommentResponse BulkCreateOrUpdateComments(dynamic commentValues)
        {
            CommentResponse result = null;
            List<ElleLix.Historian.Models.Comment> commentCollection = new List<ElleLix.Historian.Models.Comment>();
            // Indexes in error messages start at 1, so a second item missing Type gives "Upsert
            // Index: 2 is missing either 'Type' or 'Values' property".
            int upsertIndex = 1;
        
            foreach (var comment in commentValues)
            {
                // Each item's keys are matched case-insensitively, as in InternalPut.
                Dictionary<string, object> values = new Dictionary<string, object>(comment.ToObject<IDictionary<string, object>>(), StringComparer.OrdinalIgnoreCase);
                var type = values.ContainsKey("Type") ? values["Type"].ToString() : string.Empty;
                dynamic commentValue = values.ContainsKey("Values") ? values["Values"].ToString() : null;

                if (string.IsNullOrEmpty(type) || commentValue == null)
                {
                    result = CommentHelper.GetFailureResponse(
                            string.Format("Upsert Index: {0} is missing either 'Type' or 'Values' property", upsertIndex),
                            HttpStatusCode.BadRequest);
                    return result;
                }

                CommentType commentType;
                if (!Enum.TryParse(type, true, out commentType))
                {
                    result = CommentHelper.GetFailureResponse(
                            string.Format("Upsert Index: {0} Comment Type: '{1}' is not supported", upsertIndex, type),
                            HttpStatusCode.BadRequest);
                    return result;
                }

                // Items are processed in order, and the first failure ends the whole batch before
                // any repository write.
                result = this.CreateOrUpdateCommentsCollection(upsertIndex, commentType, commentValue);
                if (result.OperationStatus != CommentStatus.Success)
                {
                    return result; 
                }
                // Models from every item are gathered into one list so that ProcessUpsert can
                // write them together.
                commentCollection.AddRange(result.Comments);
                upsertIndex++;    
            }

            // An empty upsert list gives a success with an empty collection, and
            // CreateOrUpdateCommentRepositoryAsync then skips the repository call.
            result = CommentHelper.SuccessResponse;
            result.Comments = commentCollection;
            return result;
        }

        /// <summary>
        /// Creates comment list - The following function is for axios api commentCollection
        /// </summary>
        /// <param name="upsertIndex">Upsert index in the request list</param>
        /// <param name="commentType">Comment type</param>
        /// <param name="commentValues">Comment values</param>
        /// <returns>CommentResponse</returns>
        private CommentResponse CreateOrUpdateCommentsCollection(
            int upsertIndex,
            CommentType commentType,
            dynamic commentValues)
        {
            CommentResponse result = null;
            // The Values text must be a JSON array; each element is built with operation Create,
            // which Validate may change.
            var values = JsonConvert.DeserializeObject<List<
                object>>(commentValues.ToString());

            int index = 1;
            List<ElleLix.Historian.Models.Comment> comments = new List<ElleLix.Historian.Models.Comment>();
            foreach (dynamic element in values)
            {
                result = CreateOrUpdateComment(
                       commentType,
                      CommentOperation.Create,
                       element);

                if (result.OperationStatus != CommentStatus.Success)
                {
                    // The error is prefixed with both indexes, e.g. "Upsert Index: 2 - Comment
                    // Index: 3 has invalid value; " followed by the factory message.
                    string errorMsg = string.Format("Upsert Index: {0} - Comment Index: {1} has invalid value; ", upsertIndex, index);
                    result.ErrorMessage = errorMsg + result.ErrorMessage;
                    return result;
                }

                // index advances only after a success, so it always names the element that failed.
                comments.AddRange(result.Comments);
                index++;
            }

            // result is null only when the Values array was empty; that case becomes a success
            // with an empty list.
            if (result == null)
            {
                result = CommentHelper.SuccessResponse;
            }

            result.Comments = comments;
            return result;
        }

        /// <summary>
        /// This function sets the $select
        /// </summary>
        /// <param name="selectClause">selectClause</param>
        private void UpdateSelectClause(string selectClause)
        {
            // Builds a SelectExpandClause against the EDM model from the request container for the
            // Comment type and stores it in the request's OData properties, where the response
            // serializer reads it.
            if (!string.IsNullOrEmpty(selectClause))
            {
                ODataQueryContext oDataQueryContext = new ODataQueryContext(
                                  this.Request.GetRequestContainer().GetRequiredService<Microsoft.OData.Edm.IEdmModel>(),
                                  typeof(Comment),
                                  this.Request.ODataProperties().Path);

                // The parser is given only the single $select entry, so no other query option
                // affects the clause.
                var selectExpandQueryOption = new SelectExpandQueryOption(selectClause, string.Empty,
                        oDataQueryContext, BuildQueryOptionParser(oDataQueryContext, new Dictionary<string, string>
                        {
                            {"$select", selectClause }
                        }));

                this.Request.ODataProperties().SelectExpandClause = selectExpandQueryOption.SelectExpandClause;
            }
        }

        private async Task<ICommentRepository> GetCommentRepository()
        {
            // Resolved for this.User on every call, so each caller in this class gets its own
            // lookup.
            return await this.RepositoryFactory.GetCommentRepositoryAsync(this.User);
        }

        /// <summary>
        /// A null repository throws a 503 exception; a null or empty list returns success without
        /// calling UpsertAsync.
        /// </summary>
        private async Task<CommentResponse> CreateOrUpdateCommentRepositoryAsync(List<ElleLix.Historian.Models.Comment> commentModelList, CancellationToken cancel)
        {
            var repository = await this.GetCommentRepository();
            CommentResponse response = CommentHelper.SuccessResponse;

            if (repository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            if (commentModelList != null && commentModelList.Any())
            {
                // The repository's response replaces the default success, including its status and
                // any failed results.
                response = await repository.UpsertAsync(commentModelList, cancel);
            }

            return response;
        }

        /// <summary>
        /// This helps to query the comment repository, returning the comments in JSON compatible "Comment" format.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="skipTokenId">SkipToken Id</param>
        /// <returns>Array of comments</returns>
        private async Task<IEnumerable<ElleLix.Historian.Models.Comment>> InternalGet(
        CommentQueryParameter query,
        string skipTokenId = null)
        {
            // A null repository is reported as 503; impersonation starts only after this check.
            var repository = await this.GetCommentRepository();
            if (repository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            this.ImpersonateUser();

            // The result carries the matching comments together with an optional SkipToken
            // continuation for the next page.
            var comments = await repository.GetComments(query);
            if (comments != null)
            {
                ISkipTokenCache skipTokenCache = CacheFactory.GetSkipTokenCache();
                if (!string.IsNullOrEmpty(comments.SkipToken))
                {
                    // The first page creates a new GUID id, and later pages reuse the incoming id;
                    // e.g. page one stores continuation A under id X, and a request carrying X
                    // stores continuation B under X again.
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    skipTokenCache.StoreSkipToken(skipTokenId, comments.SkipToken);
                    // The id, not the continuation string itself, is exposed under "SkipToken";
                    // Get decrypts an incoming $skiptoken back into such an id.
                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }
                else if (!string.IsNullOrEmpty(skipTokenId))
                {
                    // When the final page is reached on a paged request, the cache entry is
                    // removed, so that id no longer has a stored continuation.
                    skipTokenCache.RemoveSkipToken(skipTokenId);
                }

                return comments.AsEnumerable();
            }
            // A null repository result gives null, which Get turns into a null response and
            // ProcessBulkQuery into an empty success.
            return null;
        }
        #endregion
    }
}
