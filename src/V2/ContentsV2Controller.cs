using ElleLix.Historian.ContentCommon;
using ElleLix.Historian.Models;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Content = ElleLix.Historian.ODataV2.V2.Entities.Content;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// ODATA controller for the InSight content query API
    /// </summary>
    public class ContentsV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Configure the navigation source and parameters needed for Contents V2 odata controller.
        /// </summary>
        /// <param name="modelBuilder">OData model builder to perform configuration</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var contentConfig = modelBuilder.EntitySet<Content>("Contents");
            contentConfig.EntityType.HasKey(content => content.URL);
        }

        #region Contents Query

        /// <summary>
        /// Query InSight content
        /// </summary>
        /// <param name="opts">ODataQueryOptions for OData query engine of WebApi. (Provides applying $filter, $select, $skip, $top parameters from OData call to query options)</param>
        /// <returns>List of contents</returns>
        [ContentQueryable]
        public async Task<IEnumerable<Content>> Get(ODataQueryOptions opts)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            IEnumerable<Content> contentQueryResult = null;

            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                ContentQueryParameter queryParameter = null;

                // Query-string decoding turns '+' into a space, so spaces are put back as '+'
                // before the token is decrypted; without this a token whose encrypted text holds
                // '+' would not decrypt.
                var skipTokenString = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                IEnumerable<Models.Content> result = null;
                // If skiptoken filter is applied, then ignore other filter parameters and execute skipwithNext method as additional query.
                if (!string.IsNullOrEmpty(skipTokenString))
                {
                    // The decrypted token is only a cache key. The stored query parameters are
                    // looked up through it, so a paged request repeats the original query and
                    // ignores any $filter, $top or $select sent with it.
                    queryParameter = QueryHelper.ParseContentSkipToken(CacheFactory.GetSkipTokenCache().RetrieveSkipToken(skipTokenString));
                    // If skiptoken cache doesn't have matching entry, then skiptoken might have been tampered, hence return error
                    if (queryParameter == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", string.Empty);
                        // An unknown or expired token gives an empty list, not an error, so a
                        // client that follows an old next link simply sees no more rows.
                        return new List<Content>();
                    }
                }
                else
                {
                    var query = QueryHelper.BuildContentQuery(Request, opts.Filter, opts);

                    if (query.OperationStatus != ContentStatus.Success)
                    {
                        throw new HttpResponseException(new HttpResponseMessage(query.StatusCode)
                        {
                            Content = new StringContent(query.ErrorMessage),
                        });
                    }

                    queryParameter = query.QueryParameter;
                    // Top is only set on this path. A negative $top throws ArgumentException,
                    // which the general catch passes to CommonExceptionHandler, and a missing $top
                    // becomes 0.
                    queryParameter.Top = PreValidateTop(opts);
                }
                // This is worked out before InternalGet, from the parameters as parsed. When
                // layout data is requested, the last-accessed lookup is treated as off and the
                // full column set is returned.
                bool isRetrievedFromLastAccessedContents = queryParameter.LookupLastAccessedContents && !queryParameter.IncludeLayoutData;
                result = await InternalGet(queryParameter, skipTokenString);

                if (result != null)
                {
                    //To avoid retrieval of old LastAccessedDateTime and LastModifiedDateTime, select clause is being used 
                    //to retrieve selected columns only.
                    if (isRetrievedFromLastAccessedContents)
                    {
                        // Narrowing $select keeps the stale LastAccessedDateTime and
                        // LastModifiedDateTime values out of the response for last-accessed
                        // lookups.
                        UpdateSelectClause("ContentType, URL, Name, UserID");
                    }
                    // Select is lazy, so Content.FromModel runs during serialization, after the
                    // finally block has already run.
                    contentQueryResult = result.Select(content => Entities.Content.FromModel(content));
                }
            }
            catch (UnauthorizedAccessException)
            {
                // An UnauthorizedAccessException from the repository or from impersonation becomes
                // a 401 here instead of going to the general handler.
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            catch (Exception ex)
            {
                // HttpResponseExceptions thrown above, such as the 401 and the query-building
                // error, also reach this handler, so it decides the final response for them too.
                throw CommonUtil.CommonExceptionHandler(ex, "Exception occured while executing content query");
            }
            finally
            {
                // InternalGet impersonates the caller, and the impersonation is undone here on
                // every path, including the early return for an unknown skip token.
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace($"Content retrieval took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }

            return contentQueryResult;
        }

        /// <summary>
        /// Query IntouchContent by URL.
        /// </summary>
        /// <param name="key">Content URL</param>
        /// <param name="opts">ODataQueryOptions for OData query engine of WebApi (Provides applying $filter, $select, $skip, $top parameters from OData call to query options)</param>
        /// <returns>List of contents matching the provided URL</returns>
        [ContentQueryable]
        public async Task<IEnumerable<Content>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            IEnumerable<Content> contentQueryResult = null;

            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                ContentQueryParameter queryParameter = null;

                var skipTokenString = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                IEnumerable<Models.Content> result = null;
                // If skiptoken filter is applied, then ignore other filter parameters and execute skipwithNext method as additional query.
                if (!string.IsNullOrEmpty(skipTokenString))
                {
                    // On the paged path the key is not read at all. The cached parameters already
                    // hold the URL filter from the first request.
                    queryParameter = QueryHelper.ParseContentSkipToken(CacheFactory.GetSkipTokenCache().RetrieveSkipToken(skipTokenString));
                    // If skiptoken cache doesn't have matching entry, then skiptoken might have been tampered, hence return error
                    if (queryParameter == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", string.Empty);
                        return new List<Content>();
                    }
                }
                else
                {
                    // If key is null or empty, return bad request error
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                        {
                            Content = new StringContent("Invalid URL"),
                        });
                    }

                    // The key is decoded before it is escaped for the filter. Escaping first would
                    // leave encoded characters in the compared URL.
                    key = ODataControllerBase.DecodeKeyValue(key);

                    // EscapeODataFilter keeps a quote inside the key from ending the literal. For
                    // example, a key of a'b must reach the filter as 'a''b' so the filter still
                    // parses.
                    var filterURLContent = "URL eq " + "'" + key.EscapeODataFilter() + "'";
                    var updatedFilter = filterURLContent;

                    if (opts.Filter != null)
                    {
                        // The caller's own $filter is ANDed in parentheses onto the URL match, so
                        // an 'or' in it can only narrow the result and never widen it past this key.
                        updatedFilter = updatedFilter + " and (" + opts.Filter.RawValue + ")";
                    }

                    var queryParams = new Dictionary<string, string>()
                    {
                        { "$filter", updatedFilter },
                    };
                    // A new FilterQueryOption is built because the one in opts cannot be edited.
                    // Only $filter is passed in, so other options still come from opts.
                    var queryOptionParser = BuildQueryOptionParser(opts.Context, queryParams);

                    var newFilter = new FilterQueryOption(updatedFilter, opts.Context, queryOptionParser);

                    // Build query
                    var query = QueryHelper.BuildContentQuery(Request, newFilter, opts);

                    // If there is error in query building, then return error
                    if (query.OperationStatus != ContentStatus.Success)
                    {
                        throw new HttpResponseException(new HttpResponseMessage(query.StatusCode)
                        {
                            Content = new StringContent(query.ErrorMessage),
                        });
                    }

                    // Unlike the collection Get, $top is not pre-validated here and the
                    // layout-data check is not applied to the last-accessed flag.
                    queryParameter = query.QueryParameter;
                }

                // Unlike the collection Get, this flag does not check IncludeLayoutData, so a key
                // lookup with last-accessed set always has its columns narrowed.
                bool isRetrievedFromLastAccessedContents = queryParameter.LookupLastAccessedContents;
                // Query data
                result = await InternalGet(queryParameter, skipTokenString);

                if (result != null)
                {
                    //To avoid retrieval of old LastAccessedDateTime and LastModifiedDateTime, select clause is being used 
                    //to retrieve selected columns only.
                    if (isRetrievedFromLastAccessedContents)
                    {
                        UpdateSelectClause("ContentType, URL, Name, UserID");
                    }
                    contentQueryResult = result.Select(content => Entities.Content.FromModel(content));
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Exception occured while executing content query");
            }
            finally
            {
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace($"Content retrieval took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }

            return contentQueryResult;
        }

        #endregion

        #region Content Data Update

        /// <summary>
        /// Update multiple content (create/update content, retrieving content data)
        /// POST {{host}}/{{siteId}}/Contents/Query
        /// </summary>
        /// <param name="contentPostParameter">parameters for POST</param>
        /// <returns>Content collection for query</returns>
        public async Task<IHttpActionResult> Post([FromBody] Entities.ContentPostParameter contentPostParameter)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var contentEntityList = new List<Content>();
            var operation = string.Empty;
            ContentResponse contentResponse = null;
            try
            {
                // This check runs before authorization, so a missing body, or one with none of
                // Query, Upsert or Delete, gives 400 even to a caller who is not authorized.
                if (contentPostParameter == null || (contentPostParameter.Query == null && contentPostParameter.Upsert == null && contentPostParameter.Delete == null))
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                    {
                        Content = new StringContent("Invalid content data"),
                    });
                }

                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // Impersonation starts before any repository call so that the storage layer acts
                // with the caller's identity. The finally block always undoes it.
                ImpersonateUser();

                // Process content query
                if (contentPostParameter.Query != null)
                {
                    operation = "Query";
                    contentResponse = await ProcessBulkQuery(contentPostParameter.Query);
                }
                // Process content upsert
                else if (contentPostParameter.Upsert != null)
                {
                    operation = "Upsert";
                    NameValueCollection queryString = HttpUtility.ParseQueryString(Request.RequestUri.Query);
                    // Duplicate and Overwrite can come from the query string, where they override
                    // the body values, because the JavaScript API model does not carry them.
                    UpdateCustomQueryOptions(queryString, contentPostParameter.Upsert);
                    contentResponse = await ProcessUpsert(contentPostParameter.Upsert);
                }
                // Process content delete
                else if (contentPostParameter.Delete != null)
                {
                    operation = "Delete";
                    contentResponse = await ProcessDelete(contentPostParameter.Delete.URL);
                }

                // One of Query, Upsert or Delete is set, so contentResponse is not null here.
                if (contentResponse.OperationStatus != ContentStatus.Success)
                {
                    var responseMessage = new HttpResponseMessage();

                    if (contentResponse.FailedResults == null)
                    {
                        responseMessage.StatusCode = contentResponse.StatusCode;
                        responseMessage.Content = new StringContent(contentResponse.ErrorMessage);
                    }
                    else
                    {
                        // With per-item failures, the status is taken from the whole set of
                        // failures, and the messages are joined with ';' and no trailing
                        // separator. For example, three failures give "a;b;c".
                        responseMessage.StatusCode = ContentHelper.GetResponseStatus(contentResponse.FailedResults);
                        var errorMessage = string.Empty;
                        if (contentResponse.FailedResults.Any())
                        {
                            int i = 0;
                            var failedResultsCount = contentResponse.FailedResults.Count;
                            foreach (var failedResult in contentResponse.FailedResults)
                            {
                                errorMessage += failedResult.ErrorMessage;
                                if (failedResultsCount > 1)
                                {
                                    if (++i < failedResultsCount)
                                    {
                                        errorMessage += ";";
                                    }
                                }
                            }
                        }

                        responseMessage.Content = new StringContent(errorMessage);
                    }

                    throw new HttpResponseException(responseMessage);
                }
                else if (contentResponse.Contents != null)
                {
                    // Content returned will not have LayoutInfo and only the updated date properties are returned
                    foreach (var content in contentResponse.Contents)
                    {
                        // Items that FromModel cannot convert, where it returns null, are left out
                        // instead of being sent back as null entries.
                        var entity = Entities.Content.FromModel(content);
                        if (entity != null)
                        {
                            contentEntityList.Add(entity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, $"Exception occured while performing {operation} contents in POST call");
            }
            finally
            {
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace($"Contents {operation} took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }

            // The status comes from the operation's response, so a successful upsert or query can
            // return a status other than 200, such as one chosen by the repository.
            return ResponseMessage(Request.CreateResponse(contentResponse.StatusCode, contentEntityList));
        }

        /// <summary>
        /// Update a content (create/update content, retrieving content data)
        /// Put {{host}}/{{siteId}}/Contents('{URL}')
        /// </summary>
        /// <param name="key">Content URL</param>
        /// <param name="contentData">request parameters</param>
        /// <returns>Content collection for upsert</returns>
        public async Task<IHttpActionResult> Put([FromODataUri] string key, [FromBody] Models.Content contentData)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var contentEntityList = new List<Content>();
            var operation = string.Empty;
            ContentResponse contentResponse = null;
            try
            {
                if (contentData == null)
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                    {
                        Content = new StringContent("Invalid content data"),
                    });
                }

                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                ImpersonateUser();

                // The key from the route always wins over any URL or Id in the body, so a PUT
                // cannot aim at a different item than its address names.
                contentData.URL = contentData.Id = key;
                NameValueCollection queryString = HttpUtility.ParseQueryString(Request.RequestUri.Query);
                UpdateCustomQueryOptions(queryString, contentData);

                // Duplicate and Overwrite are cleared after the query string is read, so PUT
                // always takes the plain update path, whatever the body or query string say.
                contentData.Duplicate = contentData.Overwrite = false;

                contentResponse = await ProcessUpsert(contentData);

                if (contentResponse.OperationStatus != ContentStatus.Success)
                {
                    throw new HttpResponseException(new HttpResponseMessage(contentResponse.StatusCode)
                    {
                        Content = new StringContent(contentResponse.ErrorMessage),
                    });
                }
                else if (contentResponse.Contents != null)
                {
                    // Content returned will not have LayoutInfo and only the updated date properties are returned
                    Content content = Entities.Content.FromModel(contentResponse.Contents.FirstOrDefault());

                    contentEntityList.Add(content);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because this handler also runs for the null-body
                // 400 thrown above.
                throw CommonUtil.CommonExceptionHandler(ex, $"Exception occured while updating content {contentData?.URL} ");
            }
            finally
            {
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace($"Updating content '{contentData?.URL}' took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }

            return ResponseMessage(Request.CreateResponse(contentResponse.StatusCode, contentEntityList));
        }

        #region Content DELETE

        /// <summary>
        /// Delete the content
        /// Delete {{host}}/{{siteId}}/Contents('{URL}')
        /// </summary>
        /// <param name="key">Content URL. We retrieve it from the URL uery string.</param>
        /// <returns>
        ///  Http.OK(200) on successful deletion
        ///  Http.BadRequest(400) if deletion has any failure ("Delete content failed")
        ///  Http.PreconditionFailed(412) if product id has issue
        ///  Http.Unauthorized(401) if user credentials doesn't have permission to delete content
        ///  Http.InternalServerError(500) if any other error encountered
        /// </returns>
        public async Task<IHttpActionResult> Delete([FromODataUri] string key)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            ContentResponse contentResponse = null;

            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                ImpersonateUser();

                // A single key is sent as a one-item batch through the same path that bulk delete
                // uses.
                var urls = new List<string>() { key };
                contentResponse = await ProcessDelete(urls);

                // The status comes from the repository response in every branch. The message comes
                // from the response itself or from the first item that failed.
                var result = new HttpResponseMessage(contentResponse.StatusCode);

                if (contentResponse.OperationStatus == ContentStatus.Success)
                {
                    result.Content = new StringContent("Deleted content successfully");
                    return ResponseMessage(result);
                }
                else if (contentResponse.FailedResults == null)
                {
                    result.Content = new StringContent(contentResponse.ErrorMessage);
                    return ResponseMessage(result);
                }

                // This is reached only when the delete failed and there is a list of failed items.
                // Only the first failure's message is reported.
                result.Content = new StringContent(contentResponse.FailedResults.FirstOrDefault().ErrorMessage);
                return ResponseMessage(result);
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, $"Exception occured while deleting content {key} ");
            }
            finally
            {
                UndoImpersonateUser();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace($"Delete content '{key}' took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }
        #endregion

        #endregion

        #region Privates

        /// <summary>
        /// Returns Content repository object. If that returns null, then it returns null as well.
        /// </summary>
        private async Task<IContentRepository> GetContentRepository()
        {
            // Returns null when the factory gives no repository. Callers turn that into 503.
            return await RepositoryFactory.GetContentRepositoryAsync(User);
        }

        /// <summary>
        /// Updates the select clause in the request message with the given select cluase string.
        /// This method will be called when you have to override OData's default select clause.
        /// </summary>
        /// <param name="selectClause">Selet cluase query string</param>
        private void UpdateSelectClause(string selectClause)
        {
            if (!string.IsNullOrEmpty(selectClause))
            {
                // The context is built from the request's EDM model and path, so the new $select
                // is checked against the same Content entity that is exposed as "Contents".
                var odataQueryContext = new ODataQueryContext(
                    Request.GetRequestContainer().GetRequiredService<Microsoft.OData.Edm.IEdmModel>(),
                    typeof(Content),
                    Request.ODataProperties().Path);
                var selectExpandQueryOption = new SelectExpandQueryOption(
                    selectClause,
                    string.Empty,
                    odataQueryContext,
                    BuildQueryOptionParser(odataQueryContext, new Dictionary<string, string>() { { "$select", selectClause } }));

                // This replaces the select clause the formatter uses when writing the response, so
                // it applies even though the action has already chosen its result.
                Request.ODataProperties().SelectExpandClause = selectExpandQueryOption.SelectExpandClause;
            }
        }

        /// <summary>
        /// Runs query using database layer and returns result. If the error is encountered, then it will be thrown as specialized exception.
        /// </summary>
        /// <param name="query">query to run</param>
        /// <returns>Returns result/error in response container</returns>
        /// <param name="skipTokenId"> skiptoken being passed in query filter</param>
        private async Task<IEnumerable<Models.Content>> InternalGet(ContentQueryParameter query, string skipTokenId = null)
        {
            // Get repository and throw error if repository is null
            var repository = await GetContentRepository();
            if (repository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            // Impersonation is done again here because the GET actions reach this method without
            // having called ImpersonateUser themselves.
            ImpersonateUser();

            // Query data
            var responseContainer = await repository.GetContentsAsync(query);
            if (responseContainer != null)
            {
                var skipTokenCache = CacheFactory.GetSkipTokenCache();

                if (!string.IsNullOrEmpty(responseContainer.SkipToken))
                {
                    //If we still have new skiptoken, we need to keep the org skiptoken associated with it
                    //else create new skiptokenId which will have references of nextlink skiptokens
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    //Keep nextlink skiptokenId based on the orgtoken passed
                    skipTokenCache.StoreSkipToken(skipTokenId, responseContainer.SkipToken);
                    // The id stored here is what the next link uses. It is read later under the
                    // "SkipToken" request property. Adding it a second time on the same request
                    // would throw.
                    Request.Properties.Add("SkipToken", skipTokenId);
                }
                //If skiptoken passed, but not nextlink, means there are no more query results to retieve , so removing cache reference
                else if (!string.IsNullOrEmpty(skipTokenId))
                {
                    // When the last page has been served, the cache entry is removed, so using the
                    // same link again gives the empty "tampered" result.
                    skipTokenCache.RemoveSkipToken(skipTokenId);
                }

                return responseContainer.AsEnumerable();
            }
            return null;
        }

        /// <summary>
        /// Process upsert request to create or update content. This will throw HttpResponseException in case of any validation errors or any internal errors.
        /// </summary>
        /// <param name="contentData">Request content</param>
        /// <returns>List of upserted contents</returns>
        private async Task<ContentResponse> ProcessUpsert(Models.Content contentData)
        {
            // If url is empty, Duplicate or Overwrite properties are not specified, then it is the case of Update.
            // This is to handle with handling post call in database. Without this flag, database will create contents instead of updating.
            if (!string.IsNullOrWhiteSpace(contentData.URL) && !contentData.Duplicate && !contentData.Overwrite)
            {
                contentData.Update = true;
            }

            ContentResponse contentResponse;

            // Validate request
            contentResponse = ValidateContent(contentData);

            // Return immediately in case of validation errors
            if (contentResponse.OperationStatus != ContentStatus.Success)
            {
                return contentResponse;
            }

            // Create or update (Content to be created/updated with current timestamp, as CreatedDrateTime, LastModifiedDateTime and LastAccessedDateTime are readonly)
            CreateOrUpdateContent(contentData);

            // Get repository and throw error if repository is null
            var repository = await GetContentRepository();
            if (repository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            // Upsert data
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);
            contentResponse = await repository.UpsertAsync(contentData, cancellationTokenSource.Token);

            //Content returned will not have LayoutInfo and only the updated date properties are returned
            string selectClause = "id, URL, Name, CreatedDateTime, LastModifiedDateTime";
            // The response is narrowed to these columns, so callers never get LayoutInfo back from
            // an upsert.
            UpdateSelectClause(selectClause);

            return contentResponse;
        }

        /// <summary>
        /// Process delete request to delete content. This will throw HttpResponseException in case of any validation errors or any internal errors.
        /// </summary>
        /// <param name="urls">List of content URLs to be deleted</param>
        /// <returns>Container for http response for query</returns>
        private async Task<ContentResponse> ProcessDelete(IEnumerable<string> urls)
        {
            // An empty or null list counts as success and the repository is never reached.
            if (urls == null || !urls.Any())
            {
                return ContentHelper.SuccessResponse;
            }

            // Get repository and throw error if repository is null
            var repository = await GetContentRepository();
            if (repository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            ImpersonateUser();

            // Delete data
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);
            return await repository.DeleteAsync(urls, cancellationTokenSource.Token);
        }

        /// <summary>
        /// This method is responsible for updating duplicate and overwrite query paramters as these are not recognized by javascript api model
        /// </summary>
        /// <param name="queryParameters"></param>
        /// <param name="contentData"></param>
        private void UpdateCustomQueryOptions(NameValueCollection queryParameters, Models.Content contentData)
        {
            // AllKeys can hold a null entry for a bare query value with no '=', which is skipped,
            // since calling ToUpperInvariant on it would throw.
            foreach (var key in queryParameters.AllKeys.Where(k => k != null))
            {
                // Keys are matched in any letter case, for example "duplicate" or "DUPLICATE".
                // Values that bool.TryParse cannot read leave the current flag as it is.
                switch (key.ToUpperInvariant())
                {
                    case "DUPLICATE":
                        if (bool.TryParse(queryParameters[key], out var isDuplicate))
                        {
                            contentData.Duplicate = isDuplicate;
                        }

                        break;
                    case "OVERWRITE":
                        if (bool.TryParse(queryParameters[key], out var isOverwrite))
                        {
                            contentData.Overwrite = isOverwrite;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Validate request for upsert
        /// </summary>
        /// <param name="contentData">Request content</param>
        /// <returns>container with error according to validations</returns>
        private ContentResponse ValidateContent(Models.Content contentData)
        {
            if (contentData == null)
            {
                return ContentHelper.GetFailureResponse("Content doesn't have valid input", HttpStatusCode.BadRequest);
            }

            // Should not provide both Overwrite and Duplicate as true
            if (contentData.Overwrite && contentData.Duplicate)
            {
                return ContentHelper.GetFailureResponse("Duplicate and overwrite content operations can't be performed together", HttpStatusCode.BadRequest);
            }

            // A missing ContentType defaults to Layout before the URL and layout checks run.
            contentData.ContentType = (contentData.ContentType != null) ? contentData.ContentType.Value : (int)ContentType.Layout;

            // If Duplicate or Update and content url is empty, return error response
            if ((contentData.Duplicate || contentData.Update) && string.IsNullOrWhiteSpace(contentData.URL))
            {
                return ContentHelper.GetFailureResponse("Content should have valid URL", HttpStatusCode.BadRequest);
            }

            // Validate ContentName
            var validationResult = ValidateContentName(contentData);
            if (validationResult.OperationStatus != ContentStatus.Success)
            {
                return validationResult;
            }

            // A duplicate skips the user, layout and product checks and is handled through the
            // update path using the existing URL.
            if (!contentData.Duplicate)
            {
                // Validate ContentUserDetails
                validationResult = ValidateContentUserDetails(contentData);
                if (validationResult.OperationStatus != ContentStatus.Success)
                {
                    return validationResult;
                }

                // Layout is required for every create or update that is not a duplicate. An empty
                // collection is rejected the same way as null.
                if (contentData.LayoutInfo == null || !contentData.LayoutInfo.Any())
                {
                    return ContentHelper.GetFailureResponse("Content doesn't have valid LayoutInfo input", HttpStatusCode.BadRequest);
                }

                if (string.IsNullOrWhiteSpace(contentData.ProductName))
                {
                    contentData.ProductName = "InSight";
                }

                var layoutValidatorFactory = new LayoutValidatorFactory();
                // A newly constructed object is never null, so this branch is never taken.
                if (layoutValidatorFactory == null)
                {
                    return ContentHelper.GetFailureResponse("Layout validator factory doesn't exist", HttpStatusCode.PreconditionFailed);
                }

                var layoutValidator = layoutValidatorFactory.GetLayoutValidator(contentData.ProductName);
                if (layoutValidator == null)
                {
                    return ContentHelper.GetFailureResponse("Layout validator doesn't exist", HttpStatusCode.PreconditionFailed);
                }

                var request = new ValidationRequest(IsOnPremise, contentData.ContentType.Value, contentData.ChartType, contentData.LayoutInfo);
                ElleLixEventSource.Log.Trace("Started validating content layout details", string.Empty);
                var response = layoutValidator.ValidateLayout(request);
                ElleLixEventSource.Log.Trace("Completed content layout validation", string.Empty);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return ContentHelper.GetFailureResponse(response.ErrorMessage, response.StatusCode);
                }

                // The validator may have changed the layout it was given, so the copy inside the
                // request is written back. It is also put into DynamicProperties so it is
                // serialized as an open property.
                contentData.LayoutInfo = request.LayoutInfo;
                //Update LayoutInfo Value
                contentData.DynamicProperties = new Dictionary<string, object>();
                contentData.DynamicProperties.Add("LayoutInfo", contentData.LayoutInfo);
            }

            // Validate ContentKeywords
            validationResult = ValidateContentKeywords(contentData);
            if (validationResult.OperationStatus != ContentStatus.Success)
            {
                return validationResult;
            }

            return ContentHelper.SuccessResponse;
        }

        /// <summary>
        /// Validates content name for upsert
        /// </summary>
        /// <param name="contentData">Input parameters</param>
        /// <returns>Success or failure container</returns>
        private static ContentResponse ValidateContentName(Models.Content contentData)
        {
            // Should have valid content name
            if (!contentData.Update && string.IsNullOrWhiteSpace(contentData.Name))
            {
                return ContentHelper.GetFailureResponse("Content should have valid name", HttpStatusCode.BadRequest);
            }

            // Maximum 100 supported and should not contain unsupported characters
            if (!string.IsNullOrWhiteSpace(contentData.Name))
            {
                // The limit is 100 characters. A name of exactly 100 characters is accepted.
                if (contentData.Name.Length > 100)
                {
                    return ContentHelper.GetFailureResponse(
                        string.Format("Content name contains more than supported '{0}' characters", 100),
                        HttpStatusCode.BadRequest);
                }

                if (ContentConstant.UnsupportedContentNameChar.Exists(o => contentData.Name.Contains(o)))
                {
                    return ContentHelper.GetFailureResponse(
                        "Content name cannot use these special characters: " + string.Join(", ", ContentConstant.UnsupportedContentNameChar.ToArray()),
                        HttpStatusCode.BadRequest);
                }
            }

            return ContentHelper.SuccessResponse;
        }

        /// <summary>
        /// Validates content keywords for upsert
        /// </summary>
        /// <param name="contentData">Input parameters</param>
        /// <returns>Success or failure container</returns>
        private static ContentResponse ValidateContentKeywords(Models.Content contentData)
        {
            // This will overcome a limitation in default formatter, where it appends new value to the existing default value.
            contentData.Keywords = (contentData.Keywords == null) ? new List<string>() : contentData.Keywords;
            if (contentData.Keywords.Any())
            {
                // The limit is 20 keywords. Exactly 20 is accepted.
                if (contentData.Keywords.Count() > 20)
                {
                    return ContentHelper.GetFailureResponse(
                        string.Format("Content has more than supported '{0}' keywords", 20),
                        HttpStatusCode.BadRequest);
                }
                else
                {
                    foreach (var keyword in contentData.Keywords)
                    {
                        // Should not be empty/null
                        if (string.IsNullOrWhiteSpace(keyword))
                        {
                            return ContentHelper.GetFailureResponse("Content keyword cannot be empty", HttpStatusCode.BadRequest);
                        }

                        // Validate unsupported keyword character
                        if (ContentConstant.UnsupportedKeywordChar.Exists(o => keyword.Contains(o)))
                        {
                            var updatedList = ContentConstant.UnsupportedKeywordChar.ToArray();
                            // The last entry of the unsupported-keyword list is shown as
                            // "Whitespace" in the message. This works on a copied array, so the
                            // shared list is not changed.
                            updatedList[updatedList.Length - 1] = "Whitespace";
                            return ContentHelper.GetFailureResponse(
                                "Content keyword name cannot use these special characters: " + string.Join(", ", updatedList),
                                HttpStatusCode.BadRequest);
                        }
                    }
                }
            }

            return ContentHelper.SuccessResponse;
        }
        /// <summary>
        /// Updates or Create content based on content data data
        /// </summary>
        /// <param name="contentData">Content to be updated</param>
        private void CreateOrUpdateContent(Models.Content contentData)
        {
            if (contentData.Update || contentData.Duplicate)
            {
                UpdateContent(contentData);
            }
            else
            {
                CreateContent(contentData);
            }
        }

        /// <summary>
        /// Updates content
        /// </summary>
        /// <param name="contentData">Content to be updated</param>
        private void UpdateContent(Models.Content contentData)
        {
            contentData.Id = contentData.URL;
            contentData.LastModifiedDateTime = DateTimeOffset.UtcNow;
            contentData.LastAccessedDateTime = contentData.LastModifiedDateTime;
            // A SharedMode of 0 means unset and is changed to 74 on both update and create.
            if (contentData.SharedMode == 0)
            {
                contentData.SharedMode = 74;
            }
        }

        /// <summary>
        /// Creates new content
        /// </summary>
        /// <param name="contentData">Content to be created</param>
        private void CreateContent(Models.Content contentData)
        {
            // New items always get a generated short id as their URL, and any URL the caller sent
            // is discarded.
            contentData.URL = ContentHelper.GenerateShortGuid();
            contentData.Id = contentData.URL;
            contentData.LastModifiedDateTime = contentData.CreatedDateTime = DateTimeOffset.UtcNow;
            contentData.LastAccessedDateTime = contentData.LastModifiedDateTime;
            if (contentData.SharedMode == 0)
            {
                contentData.SharedMode = 74;
            }

            // SharedDateTime is cleared first, then set to the creation time only for share modes
            // 98 and 74.
            contentData.SharedDateTime = null;
            if (contentData.SharedMode == 98 || contentData.SharedMode == 74)
            {
                contentData.SharedDateTime = contentData.CreatedDateTime;
            }
        }

        /// <summary>
        /// Validates query input parameters
        /// </summary>
        /// <param name="query">Input request</param>
        /// <returns>Failure or success container based on the validation</returns>
        private static ContentQueryResponse ValidateQuery(ContentQueryParameter query)
        {
            // Query parameter should have either ContentType or Name or Keywords.
            if (query.ContentType == null && query.URL == null && query.Name == null && query.Keywords == null)
            {
                return ContentHelper.GetFailureQueryResponse(
                    "Content query should have either valid ContentType or URL or Name or Keywords",
                    HttpStatusCode.BadRequest);
            }

            // Not supposed to provide Top value by user
            if (query.Top < 0)
            {
                return ContentHelper.GetFailureQueryResponse(
                    "Limit must have a non-negative value: Parameter 'Top'",
                    HttpStatusCode.BadRequest);
            }

            // A Top of 0, meaning not given, or above 500 is clamped to 500. For example, a Top of
            // 1000 returns at most 500 rows per page, and the rest come through the skip token.
            if (query.Top == 0 || query.Top > 500)
            {
                query.Top = 500;
            }

            // When layout data is requested, the last-accessed lookup is turned off here. The GET
            // path gets the same effect through its flag check.
            if (query.IncludeLayoutData)
            {
                query.LookupLastAccessedContents = false;  
            }

            return ContentHelper.SuccessQueryResponse;

        }

        /// <summary>
        /// Process bulk query with multiple parameters
        /// </summary>
        /// <param name="query"></param>
        /// <returns>Content response for the query</returns>
        private async Task<ContentResponse> ProcessBulkQuery(ContentQueryParameter query)
        {
            ContentResponse contentResponse = null;

            // Check query parameter
            if (query == null)
            {
                contentResponse = ContentHelper.GetFailureResponse("Query property doesn't have valid input", HttpStatusCode.BadRequest);
                return contentResponse;
            }

            var queryValidation = ValidateQuery(query);
            if (queryValidation.OperationStatus != ContentStatus.Success)
            {
                contentResponse = ContentHelper.GetFailureResponse(queryValidation.ErrorMessage, queryValidation.StatusCode);
                return contentResponse;
            }

            // Query data
            var result = await InternalGet(query);

            // Get return result
            contentResponse = ContentHelper.SuccessResponse;
            if (result != null && result.Any())
            {
                // The list is copied into a new one so the lazy sequence is read only once. An
                // empty result leaves Contents null, and POST then returns an empty array.
                contentResponse.Contents = new List<Models.Content>(result);
            }

            return contentResponse;
        }

        /// <summary>
    /// Validates the $top string
    /// </summary>
    /// <param name="opts"></param>
    /// <returns>Int of top query Value </returns>
    private static int PreValidateTop(ODataQueryOptions opts)
    {
        // A missing $top gives 0, which means the default page size. A negative value throws, and
        // that becomes the error response.
        var validatedOpts = opts?.Top;
        if (validatedOpts == null)
        {
            return 0;
        }
        var limit = validatedOpts.Value;
        if (limit < 0)
        {
            throw new ArgumentException("Limit must have a non-negative value: Parameter 'Top'");
        }
        return limit;
    }

        /// <summary>
        /// Check for user authorization validation
        /// </summary>
        private ContentResponse ValidateContentUserDetails(Models.Content contentData)
        {
            // if the request is authorzized by APIKey, then check for UserID and CreatedUserFirstName
            if (IsAPIKeyUser(User))
            {
                // API-key callers act for another user, so they must name the user ID and first
                // name themselves.
                contentData.IsApiKey = true; // if the request is authorized by APIKey, set IsApiKey to true
                                             // check for UserID for APIKey authorized user
                if (string.IsNullOrWhiteSpace(contentData.UserID))
                {
                    return ContentHelper.GetFailureResponse("Either UserID is missing or invalid ", HttpStatusCode.BadRequest);
                }
                // check for user's first name for APIKey authorized user
                if (string.IsNullOrWhiteSpace(contentData.CreatedUserFirstName))
                {
                    return ContentHelper.GetFailureResponse("Either user's first name is missing or invalid ", HttpStatusCode.BadRequest);
                }
            }
            // if the request is authorized by Admin credentials
            else if (IsAdminUser(User))
            {
                contentData.IsAdminUser = true;
            }
            // if the request is authorized by user credentials, clear UserID to avoid interrupts content visibility.
            else
            {
                // Ordinary users cannot choose the owner. Clearing these fields stops them saving
                // content under another user ID and changing who can see it.
                if (!string.IsNullOrWhiteSpace(contentData.UserID))
                {
                    contentData.UserID = string.Empty;
                }
                if (!string.IsNullOrWhiteSpace(contentData.CreatedUserFirstName))
                {
                    contentData.CreatedUserFirstName = string.Empty;
                }
                if (!string.IsNullOrWhiteSpace(contentData.CreatedUserLastName))
                {
                    contentData.CreatedUserLastName = string.Empty;
                }
            }
            return ContentHelper.SuccessResponse;
        }

        #endregion
    }
}
