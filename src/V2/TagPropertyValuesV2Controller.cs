using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.Repositories;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// Represents OData controller for Historian Tag Property Values.
    /// </summary>
    public class TagPropertyValuesV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Configures the entity for Historian Tag Property Values.
        /// </summary>
        /// <param name="modelBuilder">The model builder instance.</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // This set is keyed on both Name and Value; the two HasKey calls together make a
            // composite key, which is how URLs like TagPropertyValues(Name='Source',Value='x') are
            // addressed.
            var tagPropertyValueConfig = modelBuilder.EntitySet<TagPropertyValue>("TagPropertyValues");
            var tagPropertyValueType = tagPropertyValueConfig.EntityType;
            tagPropertyValueType.HasKey(tagPropertyValue => tagPropertyValue.Name);
            tagPropertyValueType.HasKey(tagPropertyValue => tagPropertyValue.Value);
            tagPropertyValueType.HasMany(tagPropertyValue => tagPropertyValue.Tags);

            // These names must match navigation properties on TagPropertyValue, or the composite
            // link builder cannot resolve them.
            var foreignKeyProperties = new[] { "Tags" };

            // The links built here use the fixed Name "Source" with Value taken from each entity,
            // so they are valid only for the Source property.
            BuildCompositeNavigationLink(tagPropertyValueConfig, "Name", "Source", "Value", foreignKeyProperties);
        }

        /// <summary>
        /// Gets a collection of tag property values.
        /// OData entrypoint for the Controller.
        /// </summary>
        /// <param name="opts">The OData query options.</param>
        /// <returns>
        ///   <resp name="200">A collection of tag property values.</resp>
        ///   <resp name="400">Bad request.</resp>
        /// </returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Expand |
                AllowedQueryOptions.Select | AllowedQueryOptions.Top |
                AllowedQueryOptions.Skip | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
                AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<TagPropertyValue>> Get(ODataQueryOptions opts)
        {
            try
            {
                string queryExpand = string.Empty;
                // A plus sign in a Base64 token arrives in the query string as a space, so spaces
                // are turned back into plus signs before decrypting.
                var skipToken = !string.IsNullOrEmpty(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                if (opts.SelectExpand != null)
                    queryExpand = opts.SelectExpand.RawExpand;

                var top = QueryHelper.PreValidateTop(opts);

                // At this time, GetTags only works with one PropertyValue, so we have to limit the top so it won't break when target value has more than 500 property
                top = top > 500 ? 500 : top;

                var skip = QueryHelper.PreValidateSkip(opts);

                var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(this.User);
                if (dataSourceRepository == null)
                {
                    // Without a data-source entitlement the result is an empty collection here,
                    // not 204 as in the single-key Get.
                    return new List<TagPropertyValue>();
                }

                var tagsBySource = new Dictionary<string, IEnumerable<Tag>>();

                
                var dsList = dataSourceRepository.GetAll(null, skipToken);

                // Skip and top are applied before the tags are expanded, so tags are fetched only
                // for the page that is returned.
                dsList = this.ApplySkipAndTop(dsList, skip, top);
                // The query is lazy and looks up tagsBySource only when it is enumerated, so the
                // projection sees tags added to tagsBySource later.
                var query =
                    dsList.Select(ds => new TagPropertyValue
                        {
                            Name = "Source",
                            Value = ds.DataSourceName,
                            Tags = !tagsBySource.ContainsKey(ds.DataSourceName) ? new List<Tag>() : tagsBySource[ds.DataSourceName]
                        });

                // The comparison is ordinal and exact, so only "$expand=Tags" fetches tags; "tags"
                // or a combined expand list is ignored.
                if (string.Equals(queryExpand, "Tags", StringComparison.Ordinal))
                {
                    // This first pass over the query fills tagsBySource, and the ToArray below
                    // projects again, so each TagPropertyValue is built twice; a duplicate data
                    // source name would make tagsBySource.Add throw.
                    foreach (var propertyValue in query)
                    {
                        tagsBySource.Add(propertyValue.Value, await FetchTags(propertyValue.Value, null));
                    }
                }

                // The array is materialized only after tagsBySource is filled, so expanded values
                // carry their tags.
                return query.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag properties");
            }
        }

        /// <summary>
        /// Gets a tag property value that matches the key value pair.
        /// </summary>
        /// <param name="keyName">The OData query key name.</param>
        /// <param name="keyValue">The OData query key value.</param>
        /// <returns>
        ///   <resp name="200">A tag property value that matches the key value pair.</resp>
        ///   <resp name="400">Bad request.</resp>
        /// </returns>
        public async Task<IHttpActionResult> Get([FromODataUri]string keyName, [FromODataUri]string keyValue)
        {
            try
            {
                // Here the key name is matched ignoring case, unlike
                // TagPropertiesV2Controller.GetValues.
                if (!string.Equals(keyName, "Source", StringComparison.InvariantCultureIgnoreCase))
                    throw new HttpResponseException(HttpStatusCode.BadRequest);

                var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(this.User);
                if (dataSourceRepository == null)
                    throw new HttpResponseException(HttpStatusCode.NoContent);

                // Nothing is ever added to this dictionary, so Tags is always an empty list in
                // this response.
                var tagsBySource = new Dictionary<string, IEnumerable<Tag>>();

                var ds = await dataSourceRepository.GetDataSourceByNameAsync(keyValue);
                if ( ds == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                var propertyValue = new TagPropertyValue
                {
                    Name = "Source",
                    Value = ds.DataSourceName,
                    Tags = !tagsBySource.ContainsKey(ds.DataSourceName) ? new List<Tag>() : tagsBySource[ds.DataSourceName]
                };

                return Ok(propertyValue);

            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag properties");
            }
        }

        /// <summary>
        /// Generates a well formed link directly back to /TagPropertyValues
        /// </summary>
        /// <param name="keyName">The odata query key name.</param>
        /// <param name="keyValue">The odata query key value.</param>
        /// <returns>List of URI's of generated links.</returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string keyName, [FromODataUri] string keyValue)
        {
            if (!string.Equals(keyName, "Source", StringComparison.InvariantCultureIgnoreCase))
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            string url = GetBaseUrl() + "/Historian/v1/Tags('{0}')";

            // Quotes in a tag FQN are doubled for the key literal, which is then escaped for the
            // URL.
            return (await FetchTags(keyValue,null)).Select(tag => string.Format(url, Uri.EscapeDataString(tag.FQN.Replace("'", "''"))));
        }

        /// <summary>
        /// Gets the list of tags for a given tag property name/value pair.
        /// For Historian Enterprise edition, the only valid tag property name is 'Source'.
        /// For Historian Standard edition, the only valid tag property name is 'Source'
        /// and the Source tag property value is the null or empty string.
        /// </summary>
        /// <param name="keyName">The OData query key name.</param>
        /// <param name="keyValue">The OData query key value.</param>
        /// <param name="opts">The OData query options.</param>
        /// <returns>
        ///   <resp name="200">A collection of tags.</resp>
        ///   <resp name="400">Bad request.</resp>
        ///   <resp name="401">User is Unauthorized.</resp>
        /// </returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Expand |
                AllowedQueryOptions.Select | AllowedQueryOptions.Top |
                AllowedQueryOptions.Skip | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
                AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<Tag>> GetTags([FromODataUri]string keyName, [FromODataUri]string keyValue, ODataQueryOptions opts)
        {
            try
            {
                // Authorization is checked first, so an unauthorized caller gets 401 before the
                // key is validated.
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // For Enterprise, Source is the only valid property value pair.
                // For Standard, the source tag property value is empty.
                // Value is required in the request because that's part of our definition for the TagPropertyValue Entity.
                if (!string.Equals(keyName, "Source", StringComparison.InvariantCultureIgnoreCase))
                    throw new HttpResponseException(HttpStatusCode.BadRequest);

                var top = QueryHelper.PreValidateTop(opts);

                // At this time, GetTags only works with one PropertyValue, so we have to limit the top so it won't break when target value has more than 500 tags
                top = top > 500 ? 500 : top;

                var skip = QueryHelper.PreValidateSkip(opts);
                // Spaces are restored to plus signs before decrypting, as in the other actions.
                var skipToken = !string.IsNullOrEmpty(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                var result = this.ApplySkipAndTop(await FetchTags(keyValue, skipToken), skip, top);

                // Outside on-premise mode the next-page marker is the FQN of the last tag
                // returned, so paging relies on the repository's tag order.
                if (!IsOnPremise)
                {
                    // Count and LastOrDefault each enumerate the result, which may run the lazy
                    // query more than once.
                    if (result != null && result.Count() > 0)
                        Request.Properties.Add("SkipToken", result.LastOrDefault().FQN);
                }

                return result;
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tags");
            }
        }

        /// <summary>
        /// Provides access to the tag property value associated with the specified tag property name in the URI.
        /// For Historian Standard edition, the tag property value is the null or empty string.
        /// For Historian Enterprise edition, the tag property name can only be 'Source'
        /// and the value will be the originating DataServer.
        /// </summary>
        /// <param name="key">The OData query key name.</param>
        /// <returns>
        ///   <resp name="200">A value representing the tag property name.</resp>
        ///   <resp name="400">Bad request.</resp>
        ///   <resp name="404">Not found.</resp>
        /// </returns>
        public async Task<IHttpActionResult> GetName([FromODataUri]string key)
        {
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(this.User);
            if (dataSourceRepository == null)
            {
                // A missing repository here gives 400, whereas the collection Get returns an empty
                // list for the same case.
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }

            var dataSource = await dataSourceRepository.GetDataSourceByNameAsync(key);
            if (dataSource == null)
            {
                throw new HttpResponseException(HttpStatusCode.NoContent);
            }

            return Ok(dataSource.DataSourceName);
        }

        /// <summary>
        /// Gets the tag property value associated with the specified tag property name in the URI.
        /// For Historian Standard edition, the tag property value is the null or empty string.
        /// For Historian Enterprise edition, the tag property name can only be 'Source'
        /// and the value will be the originating DataServer.
        /// </summary>
        /// <param name="key">The OData query key name.</param>
        /// <returns>
        ///   <resp name="200">A value representing the tag property name.</resp>
        ///   <resp name="400">Bad request.</resp>
        ///   <resp name="404">Not found.</resp>
        /// </returns>
        public async Task<IHttpActionResult> GetValue([FromODataUri]string key)
        {
            // The value of the Source property is the data source, looked up by its name.
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(this.User);
            if (dataSourceRepository == null)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }

            var dataSource = await dataSourceRepository.GetDataSourceByNameAsync(key);
            if (dataSource == null)
            {
                return NotFound();
            }

            return Ok(dataSource.DataSourceName);
        }

        /// <summary>
        /// Fetch tags for a single data source.
        /// </summary>
        private async Task<IEnumerable<Tag>> FetchTags([FromODataUri]string key, string skipToken)
        {
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(this.User);
            if (dataSourceRepository == null)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }

            var dataSource = await dataSourceRepository.GetDataSourceByNameAsync(key);
            if (dataSource == null)
            {
                // An unknown data source gives 204 No Content, which callers such as GetTags pass
                // on through the shared handler.
                throw new HttpResponseException(HttpStatusCode.NoContent);
            }

            var tagRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
            if (tagRepository == null)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }

            try
            {
                // Single quotes are doubled to escape them in the OData string literal, so O'Brien
                // becomes 'O''Brien'; a null name becomes ''.
                string filter = "Source eq '" + (dataSource.DataSourceName ?? string.Empty).Replace("'", "''") + "'";             

                // Note: Impersonating before calling getall
                ImpersonateUser();

                // GetAll runs while impersonating, but Select is lazy; if the repository also
                // defers its work, enumeration happens after UndoImpersonateUser.
                return tagRepository.GetAll(filter, skipToken).Select(Tag.FromModel);
            }
            finally
            {
                // Impersonation is undone in finally so the request thread does not keep the
                // user's identity after an exception.
                UndoImpersonateUser();
            }
        }
    }
}
