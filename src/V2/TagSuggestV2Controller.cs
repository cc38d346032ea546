/*
 * Serves OData tag suggestions and, for each suggestion keyed by a field name and value pair, the
 * search documents and full tag records behind it. Every action gets its repositories through
 * private getters that reject unauthorized users, caps the requested $top at MaxSearchTop,
 * decrypts any incoming skip token, and queries the search service repository. GetSearch and
 * GetTags store an outgoing continuation value in Request.Properties under "SkipToken". GetTags
 * resolves the found names into tag records under the caller's impersonated identity.
 * ConfigureEntity must run while the OData model is built, so that the entity set, composite key
 * and navigation links exist.
 */
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Query;
using System;
using System.Collections.Generic;
namespace ElleLix.Historian.ODataV2.V2
{
    using ElleLix.Historian.ODataV2.V2.Entities;
    using ElleLix.Historian.OData;
    using ElleLix.Historian.OData.Helpers;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Web.Http;

    public class TagSuggestV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Request header whose value is parsed as a bool by ReadHeaderInfo; it is ignored whenever
        /// the suggest query already names search fields.
        /// </summary>
        private const string IncludeSearchSummaryHeader = "X-Include-SearchSummary";

        /// <summary>
        /// Registers the TagSuggest set; the two HasKey calls together make a composite key of
        /// FieldName and Value. It then builds navigation links for Tags and for Search from that
        /// key, and the Search link appends an order by SearchRanking descending.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var tagSuggestSet = modelBuilder.EntitySet<TagSuggest>(nameof(TagSuggest));
            var tagSuggestType = tagSuggestSet.EntityType;
            tagSuggestType.HasKey(tagSuggest => tagSuggest.FieldName);
            tagSuggestType.HasKey(tagSuggest => tagSuggest.Value);
            tagSuggestType.HasMany(tagSuggest => tagSuggest.Search);
            tagSuggestType.HasMany(tagSuggest => tagSuggest.Tags);
            BuildSearchCompositeNavigationLink<TagSuggest>(
                tagSuggestSet,
                nameof(TagSuggest.FieldName),
                nameof(TagSuggest.Value),
                new[] { nameof(TagSuggest.Tags) });

            BuildSearchCompositeNavigationLink<TagSuggest>(
                tagSuggestSet,
                nameof(TagSuggest.FieldName),
                nameof(TagSuggest.Value),
                new[] { nameof(TagSuggest.Search) },
                "?$orderby=SearchRanking desc");
        }

        [TagSuggestQueryable]
        public async Task<IEnumerable<TagSuggest>> Get(ODataQueryOptions opts)
        {
            // Started before the try so the finally block records the elapsed time for every
            // outcome, including an early empty return or an exception.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            HistorianPerformanceCounter.RecordTagSuggestRetrievalRequest();
            try
            {
                ISearchServiceRepository repo = await GetSearchServiceRepository();

                // With no repository the request yields an empty result instead of an error.
                if (repo == null)
                {
                    return Enumerable.Empty<TagSuggest>();
                }

                var top = ODataV2.QueryHelper.PreValidateTop(opts);
                // Example: if MaxSearchTop were 100, a request for $top=500 is lowered to 100,
                // while $top=20 stays 20.
                top = (top > MaxSearchTop) ? MaxSearchTop : top;
                var tagSuggestQueryParam = OData.QueryHelper.BuildSuggestQuery(this.Request);
                tagSuggestQueryParam.Top = top;
                // URL decoding of the query string turns '+' into a space, so spaces are put back
                // as '+' before the encrypted token is decrypted.
                tagSuggestQueryParam.SkipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;
                // Must follow BuildSuggestQuery, because ReadHeaderInfo reads the SearchFields
                // that call filled in.
                ReadHeaderInfo(tagSuggestQueryParam);
                // ToArray forces the mapping inside the try, so mapping errors go through the
                // common handler and are counted in the timing.
                return (await repo.GetSuggestDocuments(tagSuggestQueryParam)).Select(TagSuggest.FromModel).ToArray();
            }
            catch (Exception ex)
            {
                // Every failure, including an Unauthorized from the repository getter, is rethrown
                // as whatever CommonExceptionHandler builds, tagged with this message.
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag suggest results");
            }
            finally
            {
                HistorianPerformanceCounter.RecordTagSuggestRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace($"Suggest retrieval took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        [EnableQuery(AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Not,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000,
            AllowedQueryOptions = (AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken))]
        public async Task<IEnumerable<TagSearch>> GetSearch([FromODataUri] string keyFieldName, [FromODataUri] string keyValue, ODataQueryOptions opts)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            HistorianPerformanceCounter.RecordTagSearchRetrievalRequest();
            try
            {
                ISearchServiceRepository repo = await GetSearchServiceRepository();

                if (repo == null)
                {
                    return Enumerable.Empty<TagSearch>();
                }

                var top = ODataV2.QueryHelper.PreValidateTop(opts);
                top = (top > MaxSearchTop) ? MaxSearchTop : top;

                var tagSearchQueryParameters = OData.QueryHelper.BuildSearchQuery(this.Request);
                tagSearchQueryParameters.KeyFieldName = keyFieldName;
                tagSearchQueryParameters.KeyValue = DecodeKeyValue(keyValue);
                tagSearchQueryParameters.Top = top;
                tagSearchQueryParameters.SkipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;
                var repoResponse = await repo.GetSearchDocuments(tagSearchQueryParameters);
                // Select is lazy; Count, LastOrDefault and ToArray below each enumerate the
                // repository response again.
                var response = repoResponse.Select(TagSearch.FromModel);
                // A token from the repository takes priority; only when it is blank, and the
                // service is not on-premise, does the last result's FQN serve as the continuation
                // value.
                if (!string.IsNullOrWhiteSpace(repoResponse.SkipToken))
                {
                    this.Request.Properties.Add("SkipToken", repoResponse.SkipToken);
                }
                else if (!IsOnPremise && response != null && response.Count() > 0)
                {
                    this.Request.Properties.Add("SkipToken", response.LastOrDefault().FQN);
                }

                // The token was taken from the untrimmed response, so it reflects the last
                // repository result, not the last item left after trimming to top.
                response = this.ApplySkipAndTop(response, 0, top);
                return response.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag search from suggest results");
            }
            finally
            {
                HistorianPerformanceCounter.RecordTagSearchRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace($"Search retrieval took {stopwatch.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        [EnableQuery(AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Not,
           AllowedArithmeticOperators = AllowedArithmeticOperators.None,
           MaxNodeCount = 1000,
           AllowedQueryOptions = (AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken))]
        public async Task<IEnumerable<Tag>> GetTags([FromODataUri] string keyFieldName, [FromODataUri] string keyValue, ODataQueryOptions opts)
        {
            // Fetched before the try, so an Unauthorized thrown here does not pass through
            // CommonExceptionHandler.
            ITagRepository tagRepository = await GetTagRepository();
            try
            {
                
                ISearchServiceRepository repo = await GetSearchServiceRepository();

                if (repo == null)
                {
                    return Enumerable.Empty<Tag>();
                }
                // Either missing repository ends the request with an empty list.
                if (tagRepository == null)
                {
                    return Enumerable.Empty<Tag>();
                }

                var tagNames = new List<string>();
                var token = string.Empty;

                var top = ODataV2.QueryHelper.PreValidateTop(opts);
                top = (top > MaxSearchTop) ? MaxSearchTop : top;
                // Compared in upper case, so "fqn" or "Fqn" also match. The key value is then
                // already the tag's fully qualified name, the search service is skipped and token
                // stays empty.
                if (keyFieldName.ToUpperInvariant() == "FQN")
                {
                    tagNames.Add(DecodeKeyValue(keyValue));
                }
                else
                {
                    var tagSearchQueryParameters = OData.QueryHelper.BuildSearchQuery(this.Request);
                    // Limits the search to documents of type Tag, whose FQNs are then looked up in
                    // the tag repository.
                    tagSearchQueryParameters.Type = "Tag";
                    tagSearchQueryParameters.KeyFieldName = keyFieldName;
                    tagSearchQueryParameters.KeyValue = DecodeKeyValue(keyValue);
                    tagSearchQueryParameters.Top = top;
                    tagSearchQueryParameters.SkipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;
                    var repoResponse = await repo.GetSearchDocuments(tagSearchQueryParameters);
                    tagNames = repoResponse.Select(t => t.FQN).ToList();
                    token = repoResponse.SkipToken;
                }
                // Nothing to look up, so the tag repository is never called and no impersonation
                // happens.
                if (!tagNames.Any())
                {
                    return Enumerable.Empty<Tag>();
                }
                // Tags are read under the caller's identity; the finally block undoes
                // impersonation on every exit from the try, early returns included.
                ImpersonateUser();
                // Top is set to the number of names so every found name can come back; the raw
                // $select text is passed through, or an empty string when no select or expand was
                // given.
                var response = tagRepository
                         .GetAllTags(
                             new Models.TagRepositoryRequest
                             {
                                 FullyQualifiedNames = tagNames,
                                 IncludeExtendedProperties = true,
                                 SelectClause = opts.SelectExpand != null ? opts.SelectExpand.RawSelect : string.Empty,
                                 Top = tagNames.Count(),
                             })
                         .ToList()
                         .Select(t => Tag.FromModel(t));

                // Same token choice as GetSearch: the repository token first, else on cloud
                // deployments the FQN of the last tag.
                if (!string.IsNullOrWhiteSpace(token))
                {
                    this.Request.Properties.Add("SkipToken", token);
                }
                else if (!IsOnPremise && response != null && response.Count() > 0)
                {
                    this.Request.Properties.Add("SkipToken", response.LastOrDefault().FQN);
                }
                response = this.ApplySkipAndTop(response, 0, top);

                return response;

            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tags from suggest results");
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Decides IncludeSearchSummary. Examples: when SearchFields is non-empty it is false
        /// whatever the header says. A header of "false" gives false, a header of "yes" fails to
        /// parse and, like a missing header, gives true. Only the first header value is read.
        /// </summary>
        private void ReadHeaderInfo(Models.TagSuggestQueryParameters tagSuggestQueryParameters)
        {
            if (tagSuggestQueryParameters.SearchFields != null && tagSuggestQueryParameters.SearchFields.Count() > 0)
            {
                tagSuggestQueryParameters.IncludeSearchSummary = false;
                return;
            }
            bool includeSearchSummary;

            if (
                this.Request.Headers.Contains(IncludeSearchSummaryHeader) &&
                bool.TryParse(this.Request.Headers.GetValues(IncludeSearchSummaryHeader).First(), out includeSearchSummary)
            )
            {
                tagSuggestQueryParameters.IncludeSearchSummary = includeSearchSummary;
                return;
            }
            tagSuggestQueryParameters.IncludeSearchSummary = true;
        }

        /// <summary>
        /// Throws 401 before any repository work when the user is not authorized; the factory
        /// result may be null, which callers treat as an empty answer.
        /// </summary>
        private async Task<ISearchServiceRepository> GetSearchServiceRepository()
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            return await RepositoryFactory.GetSearchServiceRepositoryAsync(User);
        }

        /// <summary>
        /// Same authorization gate as GetSearchServiceRepository, for the tag repository used by
        /// GetTags.
        /// </summary>
        private async Task<ITagRepository> GetTagRepository()
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            return await RepositoryFactory.GetTagRepositoryAsync(User);
        }
    }
}
