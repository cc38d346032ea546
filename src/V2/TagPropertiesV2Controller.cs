using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net.Http;
using System.Net;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.ODataV2.V2.Entities;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// Represents OData controller for Historian Tag Properties.
    /// </summary>
    public class TagPropertiesV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Configures the entity for Historian Tag Properties.
        /// </summary>
        /// <param name="modelBuilder">The model builder instance.</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // The entity set name "TagProperties" is the URL segment clients use, so renaming it
            // changes the public route.
            var tagPropertyConfig = modelBuilder.EntitySet<TagProperty>("TagProperties");
            tagPropertyConfig.EntityType
                .HasKey(p => p.Name);
        }

        /// <summary>
        /// Gets the tag properties that are available in the Historian.
        /// OData entrypoint for the Controller.
        /// </summary>
        /// <param name="opts">The OData query options.</param>
        /// <returns>
        ///   <resp name="200">A collection of tag properties.</resp>
        /// </returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter |
                AllowedQueryOptions.Expand | AllowedQueryOptions.Select |
                AllowedQueryOptions.Top | AllowedQueryOptions.Skip |
                AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
                AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<TagProperty>> Get(ODataQueryOptions opts)
        {
            // Every failure, including the HttpResponseException thrown for an unauthorized user,
            // is passed through CommonExceptionHandler so the client gets one error shape.
            try
            {
                // The raw expand text is read only when select or expand options are present;
                // otherwise it stays empty.
                string queryExpandOption = (opts.SelectExpand == null) ? string.Empty : opts.SelectExpand.RawExpand;
                var tagPropertiesList = new List<TagProperty>();

                // check an entitlement
                var tagExtendedPropertiesRepository = await GetTagExtendedPropertiesRepository();

                //Get the available tag properties and populate the list
                if (tagExtendedPropertiesRepository != null)
                {
                    // Entitlement is checked before this call, so an unauthorized user never
                    // reaches the repository.
                    var tagExtPropResult = await tagExtendedPropertiesRepository.GetTenantTagExtendedPropertiesAsync();
                    // A null result from the repository is treated as no properties and gives an
                    // empty list rather than an error.
                    if (tagExtPropResult != null)
                    {
                        // Only name, read-only flag and type are copied; Name is the entity key,
                        // so two rows with the same name would collide as OData keys.
                        tagPropertiesList.AddRange(tagExtPropResult.Select(x => new TagProperty
                        {
                            Name = x.PropertyName,
                            ReadOnly = x.ReadOnly,
                            Type = x.Type
                        }));
                    }
                }
                // An empty list is returned both when the repository is null and when it has no
                // properties.
                return tagPropertiesList;
            }
            catch (Exception ex)
            {
                // This catch also wraps the Unauthorized thrown by
                // GetTagExtendedPropertiesRepository.
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving properties");
            }
        }

        /// <summary>
        /// Gets a collection of tag property values. For Historian Enterprise, the only valid tag property
        /// name is Source (Source refers to a Historian DataServer). For Historian Standard, the tag values
        /// in the returned collection of tag property values is an empty string, since tag properties are not supported.
        /// </summary>
        /// <param name="key">The OData query Key.</param>
        /// <param name="opts">The OData query options.</param>
        /// <returns>
        ///   <resp name="200">A collection of tag property values.</resp>
        ///   <resp name="400">Bad request.</resp>
        /// </returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Top |
                    AllowedQueryOptions.Skip | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
                    AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                    AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<TagPropertyValue>> GetValues([FromODataUri]string key, ODataQueryOptions opts)
        {
            try
            {
                // Only the exact, case-sensitive key "Source" is supported; any other key,
                // "source" included, gives 204 No Content instead of 400.
                if (key != "Source")
                    throw new HttpResponseException(HttpStatusCode.NoContent);

                // determine the paging information
                string skipToken = !string.IsNullOrEmpty(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;
                // Top and skip are validated here, before any repository call, so a bad value
                // fails early.
                var top = QueryHelper.PreValidateTop(opts);
                var skip = QueryHelper.PreValidateSkip(opts);

                // returns the tag property name and associated values
                // for Historian Enterprise: this method will return
                // a collection of objects representing Sources: Name='Source', Value='<datasource name>'
                // for Historian Standard: this method will return an empty list
                var tagPropertyValuesList = await FetchValues(skipToken);
                // The decrypted skip token pages at the repository, and then skip and top are
                // applied again to the page it returns.
                return this.ApplySkipAndTop(tagPropertyValuesList, skip, top);
            }
            catch (Exception ex)
            {
                // The NoContent raised for an unknown key is also routed through the shared
                // handler.
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving property tags");
            }
        }

        /// <summary>
        /// Generates a well formed link directly back to /TagPropertyValues
        /// </summary>
        /// <param name="key">The OData query key.</param>
        /// <param name="navigationProperty">Not used when queried.</param>
        /// <returns>List of URI's of generated links.</returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty)
        {
            // This call is awaited only for its side effect; the tenant it returns is not used.
            await GetTenantAsync(this.User);
            // This resource only exists on enterprise editions
            string url = GetBaseUrl() + "/Historian/v1/TagPropertyValues(Name='Source',Value='{0}')";

            // Each data source name is formatted into the link template without escaping, so a
            // name containing a quote or brace goes into the URL as it is.
            return (await FetchValues(null)).Select(value => string.Format(url, value.Value));
        }

        /// <summary>
        /// Gets a the TagProperty.Name
        /// This means to represent the text in a TagProperty.ODataV2
        /// </summary>
        /// <returns>
        ///   <resp name="200">A single tag property.</resp>
        ///   <resp name="400">Bad request.</resp>
        /// </returns>
        public IHttpActionResult GetName()
        {
            // The name is always "Source", because that is the only tag property value this
            // controller exposes.
            return Ok("Source");
        }

        /// <summary>
        /// Fetch the data source names and returns a list.
        /// </summary>
        private async Task<IEnumerable<TagPropertyValue>> FetchValues(string skipToken)
        {
            // check an entitlement
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(this.User);
            // A null repository means the user has no data-source entitlement, and the caller gets
            // 204 No Content.
            if (dataSourceRepository == null)
            {
                // no value to return
                throw new HttpResponseException(HttpStatusCode.NoContent);
            }

            // we are exposing the Source as the property value for the tag property named 'Source'
            var dsList = dataSourceRepository.GetAll(null, skipToken);

            // Every value carries Name "Source", which matches the key check in GetValues.
            return dsList.Select(ds => new TagPropertyValue
            {
                Name = "Source",
                Value = ds.DataSourceName,
            });
        }

        /// <summary>
        /// The authorization check happens before the repository lookup, so unauthorized calls
        /// never touch tenant data.
        /// </summary>
        private async Task<ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepository()
        {
            if (!IsUserAuthorized())
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            return await RepositoryFactory.GetTagExtendedPropertiesRepositoryAsync(this.User);
        }
    }
}
