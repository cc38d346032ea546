using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.ODataV2.V2.Entities;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ODataController = Microsoft.AspNet.OData.ODataController;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    ///     This is the OData version 2 controller for the TenantMetrics endpoint.
    /// </summary>
    public class TenantMetricsV2Controller : ODataControllerBase
    {
        /// <summary>
        ///     Performs OData specific configuration on the data model.
        /// </summary>
        /// <param name="modelBuilder">The model builder object.</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // The entity set name "TenantMetrics" is the URL segment clients query, and Id is the
            // OData key, so renaming either changes the public contract.
            modelBuilder.EntitySet<TenantMetrics>("TenantMetrics").EntityType.HasKey(tenantMetrics => tenantMetrics.Id);
        }

        /// <summary>
        /// The get call for the TenantMetrics.
        /// </summary>
        /// <param name="opts">The odata query options.</param>
        /// <returns>List of TenantMetrics</returns>
        public async Task<IEnumerable<TenantMetrics>> Get(ODataQueryOptions opts)
        {
            var tenantMetricsRepository = await RepositoryFactory.GetTenantMetricsRepositoryAsync(User);
            // A null repository means no store is reachable for this user, which is reported as
            // 503 rather than an empty result.
            if (tenantMetricsRepository == null)
            {
                throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
            }

            // The repository returns one metrics record for the caller's namespace, so the
            // response always holds exactly one entity.
            var namespaceMetrics = await tenantMetricsRepository.GetTenantMetricsByNamespaceAsync();

            return new List<TenantMetrics>
            {
                new TenantMetrics
                {
                    // Copies only Id and the two tag counts into a fresh entity, so any other
                    // field on the repository result never reaches the client.
                    Id = namespaceMetrics.Id,
                    TagCount = namespaceMetrics.TagCount,
                    TagHistoryCount = namespaceMetrics.TagHistoryCount
                }
            };
        }
    }
}
