/*
 * Serves the OData "DataSources" entity set for the caller's tenant by listing, fetching by name,
 * registering, updating and deleting data sources. Read actions load models from a repository
 * given by RepositoryFactory and turn them into entities with DataSource.FromModel. Write actions
 * build a model with DataSource.ToModel, overlay header flags with ReadHeaderInfo and hand the
 * model to a task from TaskFactory. Task statuses become HTTP errors through
 * ThrowResponseException, and that exception is then caught and passed to
 * CommonUtil.CommonExceptionHandler like any other failure. The "$MES" data source is left out of
 * the list and refused on creation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.ODataV2.ModelValidators;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Tracing;
using DataSourceModel = ElleLix.Historian.Models.DataSource;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Query;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;
using ElleLix.Historian.Tasks.DataSource;

namespace ElleLix.Historian.ODataV2.V2
{
    public class DataSourcesV2Controller : ODataControllerBase
    {
#region Headers

        /// <summary>
        /// Both headers carry a boolean as text, and the second is read only when the first is also
        /// present, as ReadHeaderInfo shows.
        /// </summary>
        private const string ReuseDataSourceHeader = "X-Reuse-DataSource";
        private const string InvalidatePreviousSecretTokenHeader = "X-Invalidate-PreviousSecretToken";

#endregion

#region Generic Controller Functions

        /// <summary>
        /// DataSourceName is declared as the key, so the string key in a URL such as
        /// DataSources('name') is what Get, Put and Delete receive as their key parameter.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            modelBuilder.EntitySet<DataSource>("DataSources").EntityType.HasKey(ds => ds.DataSourceName);
        }

        /// <summary>
        /// Only $filter, $select, $top and $format pass validation, with eq, and and or as the only
        /// operators and no arithmetic; the attribute applies them to the array this method
        /// returns.
        /// </summary>
        [EnableQueryAttribute(
             AllowedQueryOptions =
                 Microsoft.AspNet.OData.Query.AllowedQueryOptions.Filter
                 | Microsoft.AspNet.OData.Query.AllowedQueryOptions.Select
                 | Microsoft.AspNet.OData.Query.AllowedQueryOptions.Top
                 | Microsoft.AspNet.OData.Query.AllowedQueryOptions.Format,
             AllowedLogicalOperators =
                 Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Or
                 | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.And
                 | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Equal,
             AllowedArithmeticOperators = Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.None,
             MaxNodeCount = 1000)]
        public async Task<IEnumerable<DataSource>> Get(ODataQueryOptions opts)
        {
            try
            {
                var tenant = await GetTenantAsync(User);
                // A missing or disabled tenant yields an empty list rather than an error, unlike
                // the key-based Get, which answers 400.
                if (tenant == null || tenant.Disabled)
                {
                    return Array.Empty<DataSource>();
                }

                // Top and skip are read up front and applied to the repository results directly;
                // with a $filter, top is left to the query options, which filter first.
                var top = QueryHelper.PreValidateTop(opts);
                var skip = QueryHelper.PreValidateSkip(opts);

                var repo = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
                if (repo == null)
                {
                    return Array.Empty<DataSource>();
                }

                // It's important to exclude the $MES Data Source; it should not be referenced by the user
                var dataSources = repo.GetAllWithDeleted(null, null)
                    .Where(ds => !ds.DataSourceName.Equals("$MES", StringComparison.OrdinalIgnoreCase))
                    .Skip(skip)
                    .Take(opts.Filter == null ? top : int.MaxValue)
                    .Select(ds =>
                    {
                        // Intentionally pass Empty String here; so that Location API shouldn't be called.
                        return DataSource.FromModel(tenant, ds, string.Empty);
                    });

                // ToArray runs the query inside the try, so repository errors reach the handler
                // below instead of surfacing later during serialization. Without a $filter and
                // with $top=5, at most five entities are built here.
                return dataSources.ToArray();
            }
            catch (Exception e)
            {
                // The handler's result is thrown, so every failure leaves this action through it
                // with this context message.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving data sources");
            }
        }

        /// <summary>
        /// Unlike the list, this action answers 400 for a missing or disabled tenant and 404 when
        /// the repository or the data source is missing.
        /// </summary>
        public async Task<IHttpActionResult> Get([FromODataUri] string key)
        {
            try
            {
                var tenant = await GetTenantAsync(User);
                if (tenant == null)
                {
                    return BadRequest("Tenant not found");
                }
                if (tenant.Disabled)
                {
                    return BadRequest("Tenant is disabled");
                }

                var repo = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
                if (repo == null)
                {
                    return NotFound();
                }

                var dataSourceModel = await repo.GetDataSourceByNameAsync(key);
                if (dataSourceModel == null)
                {
                    return NotFound();
                }

                // restrict access to only those data sources in the current tenant.
                if (dataSourceModel.TenantId != tenant.TenantId)
                {
                    // A name owned by another tenant gets the same 404 as a name that doesn't
                    // exist, so the response doesn't reveal that it exists elsewhere.
                    return NotFound();
                }

                // Intentionally pass Empty String here; so that Location API shouldn't be called.
                var dataSource = DataSource.FromModel(tenant, dataSourceModel, string.Empty);

                return Ok(dataSource);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving data sources by key");
            }
        }

        /// <summary>
        /// The body is read as raw text and deserialized with Json.NET instead of being bound by
        /// Web API, and the ValidateModel attribute names its validator by assembly-qualified type
        /// name.
        /// </summary>
        [ValidateModel("ElleLix.Historian.ODataV2.ModelValidators.DataSourceValidator, ElleLix.Historian.ODataV2")]
        public async Task<IHttpActionResult> Post()
        {   DataSourcePostParameter dataSourceParameter = JsonConvert.DeserializeObject<DataSourcePostParameter>(Request.Content.ReadAsStringAsync().Result);

            return await InternalPost(dataSourceParameter);
        }

        [ValidateModel("ElleLix.Historian.ODataV2.ModelValidators.DataSourceValidator, ElleLix.Historian.ODataV2")]
        public async Task<IHttpActionResult> Put([FromODataUri] string key)
        {
            // The stopwatch starts only after the tenant checks, yet the finally block records it
            // on every exit, so an early 400 records a zero duration.
            var stopwatch = new Stopwatch();
            
            try
            {
                var dataSourcePostParameter = JsonConvert.DeserializeObject<DataSourcePostParameter>(Request.Content.ReadAsStringAsync().Result);

                var tenant = await GetTenantAsync(User);
                if (tenant == null)
                {
                    return BadRequest("Tenant not found");
                }
                if (tenant.Disabled)
                {
                    return BadRequest("Tenant is disabled");
                }

                stopwatch.Start();

                // A body without a name takes the URL key: PUT DataSources('pump1') with an empty
                // DataSourceName proceeds with the name "pump1".
                if (string.IsNullOrWhiteSpace(dataSourcePostParameter.DataSourceName))
                {
                    dataSourcePostParameter.DataSourceName = key;
                }

                var dataSourceModel = DataSource.ToModel(dataSourcePostParameter);

                // Headers are read after ToModel, so a parsable header value overrides whatever
                // the body gave for the same flag.
                ReadHeaderInfo(dataSourceModel);

                // This check needs the URL key as well as the model, and when it fails its message
                // is returned as a 400.
                if (!dataSourceModel.ValidateMesUpdateRequest(key, out var errorMessage))
                {
                    return BadRequest(errorMessage);
                }

                var registerSourceTask = await TaskFactory.GetRegisterDataSourceTaskAsync(User, dataSourceModel);

                var result = await registerSourceTask.UpdateAsync(key, dataSourceModel);
                
                // TagIndexExists becomes 409 and any other non-success status becomes 406 carrying
                // the task's message; ThrowResponseException always throws, so only Success
                // reaches the code below.
                if (result.Status == RegisterDataSourceStatus.TagIndexExists)
                {
                    ThrowResponseException(HttpStatusCode.Conflict, "DataSource is already registered");
                }
                else if (result.Status != RegisterDataSourceStatus.Success)
                {
                    ThrowResponseException(HttpStatusCode.NotAcceptable, result.Message);
                }

                // The task's SecretKey is passed to FromModel here, whereas the Get actions pass
                // an empty string.
                var dataSource = DataSource.FromModel(tenant, result.DataSource, result.SecretKey);
                return Ok(dataSource);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error updating data source");
            }
            finally
            {
                // Updates are recorded into the same creation-time counter that InternalPost uses.
                HistorianPerformanceCounter.RecordDataSourceCreationTime(stopwatch.Elapsed);
            }
        }

        public async Task<IHttpActionResult> Delete([FromODataUri] string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    ThrowResponseException(HttpStatusCode.BadRequest, "Data Source Key is null or empty");
                }

                var deleteSourceTask = await TaskFactory.GetDeleteDataSourceTaskAsync(User, key);
                // Delete has no tenant lookup of its own: the tenant comes from the task, and a
                // missing task or tenant is reported as 400.
                if (deleteSourceTask == null || deleteSourceTask.Tenant == null)
                {
                    ThrowResponseException(HttpStatusCode.BadRequest, "Invalid Tenant Id");
                }

                // The null checks above rely on ThrowResponseException always throwing; otherwise
                // Tenant would be dereferenced on a null task.
                if (deleteSourceTask.Tenant.Disabled)
                {
                    ThrowResponseException(HttpStatusCode.BadRequest, "Tenant is disabled");
                }

                var result = await deleteSourceTask.ExecuteAsync();

                if (result.Status != DeleteDataSourceStatus.Success)
                {
                    // The errorId ties the response to errorMsg, which is logged.
                    var errorId = Guid.NewGuid();
                    var errorMsg = string.Format("Failed to delete data source: {0}, tid: {1}, tn: {2}, errorId: {3}, Status Code: {4}, Message: {5}",
                        key, deleteSourceTask.Tenant.TenantId, deleteSourceTask.Tenant.TenantName, errorId, result.Status, result.Message);
                    ElleLixEventSource.Log.Error(errorMsg);

                    // The task's own status code is used for the error, with the message and
                    // errorId in the body so a caller can quote the errorId.
                    ThrowResponseException(result.StatusCode, string.Format("Message: {0}, errorId: {1}", result.Message, errorId));
                }

                var responseMessage = new HttpResponseMessage(result.StatusCode);
                // A 204 response carries no body, so the confirmation text is added only for other
                // success codes such as 200.
                if (result.StatusCode != HttpStatusCode.NoContent)
                {
                    responseMessage.Content = new StringContent(string.Format("Data source {0} deleted successfully", key));
                }
                return ResponseMessage(responseMessage);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error deleting data source: " + key);
            }
        }

#endregion

#region Data Source Registration Methods

        /// <summary>
        /// Shared body of Post, which checks the tenant, builds the model, refuses "$MES" and runs
        /// the register task, answering 201 with the new entity and its secret key. The stopwatch
        /// starts before the tenant checks, so rejected requests are timed too.
        /// </summary>
        private async Task<IHttpActionResult> InternalPost(DataSourcePostParameter dataSourceParameter)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                var tenant = await GetTenantAsync(User);
                if (tenant == null)
                {
                    return BadRequest("Tenant not found");
                }
                if (tenant.Disabled)
                {
                    return BadRequest("Tenant is disabled");
                }

                // Only negative group IDs are refused, and zero passes.
                if (tenant.TenantGroupId < 0)
                {
                    return BadRequest(
                        $"Tenant ({tenant.TenantName}, {tenant.TenantId}) has an invalid group " +
                        $"ID of {tenant.TenantGroupId} which is likely due to incomplete setup.");
                }

                var dataSourceModel = DataSource.ToModel(dataSourceParameter);

                ReadHeaderInfo(dataSourceModel);

                // This check runs before the register task is created, so a "$MES" request is
                // refused before anything is registered.
                if (dataSourceModel.DataSourceName.Equals("$MES", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("$MES is not a valid input.");
                }

                var registerSourceTask = await TaskFactory.GetRegisterDataSourceTaskAsync(User, dataSourceModel);

                // ExecuteAsync registers a new data source, whereas Put calls UpdateAsync on the
                // same kind of task.
                var result = await registerSourceTask.ExecuteAsync();

                if (result.Status == RegisterDataSourceStatus.TagIndexExists)
                {
                    ThrowResponseException(HttpStatusCode.Conflict, "DataSource is already registered");
                }
                else if (result.Status != RegisterDataSourceStatus.Success)
                {
                    ThrowResponseException(HttpStatusCode.NotAcceptable, result.Message);
                }

                var dataSource = DataSource.FromModel(tenant, result.DataSource, result.SecretKey);

                // Created answers 201 with the entity in the body.
                return Created(dataSource);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error registering data sources");
            }
            finally
            {
                HistorianPerformanceCounter.RecordDataSourceCreationTime(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Reads information from request headers and sets corresponding values in the data source model.
        /// </summary>
        /// <param name="dataSourceModel"></param>
        private void ReadHeaderInfo(DataSourceModel dataSourceModel)
        {
            // Only the first value of the header is used, and a value bool.TryParse rejects, such
            // as "yes", leaves the model's flag as ToModel set it.
            if (Request.Headers.Contains(ReuseDataSourceHeader))
            {
                if (bool.TryParse(Request.Headers.GetValues(ReuseDataSourceHeader).First(), out var shouldReuse))
                {
                    dataSourceModel.ReuseDataSource = shouldReuse;
                }
            }

            // The invalidate flag is read only when the reuse header is also present, whatever its
            // value, so "X-Invalidate-PreviousSecretToken: true" sent alone is ignored.
            if (Request.Headers.Contains(ReuseDataSourceHeader) && Request.Headers.Contains(InvalidatePreviousSecretTokenHeader))
            {
                if (bool.TryParse(Request.Headers.GetValues(InvalidatePreviousSecretTokenHeader).First(), out var shouldInvalidate))
                {
                    dataSourceModel.InvalidatePreviousSecretToken = shouldInvalidate;
                }
            }
        }

        private void ThrowResponseException(HttpStatusCode statusCode, string message)
        {
            // The message goes into the reason phrase and replaces the body as plain text; the
            // method never returns normally, and each caller's catch block passes the exception to
            // CommonExceptionHandler.
            var errorResponse = Request.CreateErrorResponse(statusCode, message);
            errorResponse.ReasonPhrase = message;
            errorResponse.Content = new StringContent(message);
            throw new HttpResponseException(errorResponse);
        }
#endregion
    }
}
