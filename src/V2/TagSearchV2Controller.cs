using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// Represents OData controller for Historian Tag Search.
    /// </summary>
    public class TagSearchV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Configures the entity for Historian Tag Search.
        /// </summary>
        /// <param name="modelBuilder">The model builder instance.</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // The route segment is the singular "TagSearch", unlike the plural sets in the other
            // controllers.
            var tagSearchConfig = modelBuilder.EntitySet<TagSearch>("TagSearch");

            var type = tagSearchConfig.EntityType;
            type.HasKey(tagSearch => tagSearch.Name);
        }

        /// <summary>
        /// Top is capped at 101 for search queries; for example, $top=500 is cut to 101.
        /// </summary>
        private const int MaxSearchQueryTop = 101;

        /// <summary>
        /// Gets a collection of TagSearch.
        /// </summary>
        /// <remarks>
        /// The query parameters - type, filter, orderby, count, top, skip and select, apply to the search query.
        /// The search criteria is represented by the odata filter query parameter.
        /// type = (
        ///  TAG  Tag name and description
        ///| TAGFQN  Fully qualified tag name
        ///| TAGDEV    Tags that reference a device
        ///| DDESTRING  DDE Strings
        ///| EVENTMSG  Event Msg, PrevEventMsg, and EventKeyWords
        ///| EVENTTIME  Event time
        ///| EVENTTYPE  Event Type
        ///| TAGDESC  Tag description
        ///| TAGEUDESC  Engineering units description
        ///)
        /// filter - contains the search term (the criteria for the search)
        /// APIs: /Tags, /Events, /TagPropertyValues, /StoredQueries
        /// </remarks>
        /// <param name="opts">The OData query options.</param>
        /// <returns>
        ///   <resp name="200">A collection of TagSearch.</resp>
        /// </returns>
        [EnableQuery(AllowedQueryOptions =  AllowedQueryOptions.Filter |
                        AllowedQueryOptions.Expand | AllowedQueryOptions.Select |
                        AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top |
                        AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
                        AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                        AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<TagSearch>> Get(ODataQueryOptions opts)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            // The request is counted before the try, so failed searches are counted too; the
            // timing is recorded in finally.
            HistorianPerformanceCounter.RecordTagSearchRetrievalRequest();

            try
            {
                var repository = await GetSearchServiceRepository();
                if (repository == null)
                {
                    // Here a missing repository gives an empty array, while failing authorization
                    // throws 401 from GetSearchServiceRepository.
                    return new TagSearch[0];
                }

                var top = QueryHelper.PreValidateTop(opts);
                top = top > MaxSearchQueryTop ? MaxSearchQueryTop : top;

                var query = ElleLix.Historian.OData.QueryHelper.BuildSearchQuery(this.Request);
                query.Top = top;
                // IsNullOrWhiteSpace means a token made only of spaces is treated as absent.
                query.SkipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ?  ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;


                var results = await repository.GetSearchDocuments(query);
                var tagSearchResults = results.Select(TagSearch.FromModel);
                // A skip token from the repository takes precedence over the FQN fallback below.
                if (!string.IsNullOrWhiteSpace(results.SkipToken))
                {
                    Request.Properties.Add("SkipToken", results.SkipToken);
                }
                else if (!IsOnPremise && query.Type != null && query.Type.Equals("TAG", System.StringComparison.InvariantCultureIgnoreCase) && tagSearchResults != null && tagSearchResults.Count() > 0)
                {
                    // Outside on-premise mode, TAG searches with no repository token use the last
                    // result's FQN as the next-page marker; this enumerates the lazy results
                    // again.
                    Request.Properties.Add("SkipToken", tagSearchResults.LastOrDefault().FQN);
                }

                //pagination has been done in upstream repository items
                //however, the following API hence the OData query "InlineCount" that includes a 'returnedCountValue'
                //to OData API GET Reqeust but not use it in here at all and upstream won't caculate returned count based this. 
                //so  pagination in this place will make the InlineCount calculation incorrect when
                //'$inlinecount=ALLPages' is queried - this is what Fabric.Dashboard.Api is using
                //so pagination won't be done here.
                tagSearchResults = this.ApplySkipAndTop(tagSearchResults, 0, top);

                //As we have loaded all the data into results already, return array instead of bunch of callable iterators
                        return tagSearchResults.ToArray();
            }
            catch (System.Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag search results");
            }
            finally
            {
                // Elapsed time is recorded in finally, so failed searches are timed as well.
                HistorianPerformanceCounter.RecordTagSearchRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace("Search retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        /// <summary>
        /// Gets the search repository for the current user.
        /// </summary>
        /// <returns>A task that represents the repository.</returns>
        private async Task<ISearchServiceRepository> GetSearchServiceRepository()
        {
            // check an entitlement
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            return await RepositoryFactory.GetSearchServiceRepositoryAsync(this.User);
        }
    }
}
