/*
 * Exposes three OData V2 endpoints over historian repositories: system detectors (list and bulk
 * upsert), system parameters (list and lookup by name) and tag extended properties (list, get,
 * create, update and delete by a composite key). Each controller registers its entity set through
 * a static ConfigureEntity on an ODataModelBuilder. Each action obtains its repository from the
 * inherited RepositoryFactory and converts repository models to entity classes, or the reverse.
 * The detector actions check authorization and then impersonate the caller, undoing it in finally.
 * Every caught exception is passed to CommonUtil.CommonExceptionHandler and its result is thrown.
 */
namespace ElleLix.Historian.ODataV2.V2
{
    #region using directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Controllers;

    using ElleLix.Historian.Models;
    using ElleLix.Historian.Models.SystemDetectorManagement;
    using ElleLix.Historian.ODataV2.V2.Entities.SystemDetector;

    using Microsoft.AspNet.OData;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Query;

    using Newtonsoft.Json;

    using OData;
    using OData.Helpers;
    using Tracing;

    using Query = Microsoft.AspNet.OData.Query;
    using Microsoft.OData;
    using System.Security;
    using System.Web;
    using Newtonsoft.Json.Linq;
    using Microsoft.OData.Edm;
    using Helpers;


    #endregion

    #region QueryableAttribute

    /// <summary>
    /// Queryable attribute to be used by SystemDetectorV2Controller.
    /// </summary>
    public class SystemDetectorQueryableAttribute : EnableQueryAttribute
    {
        /// <summary>
        /// Limits the query options accepted on the system detector list to $filter, $select, $top
        /// and $skiptoken, so EnableQuery validation rejects other options such as $orderby or
        /// $skip. No arithmetic operators or functions are allowed in a filter, but every logical
        /// operator is.
        /// </summary>
        public SystemDetectorQueryableAttribute()
        {
            // Caps the number of nodes in a parsed query expression at 1000, which bounds the size
            // of filters a client can send.
            MaxNodeCount = 1000;

            AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            AllowedFunctions = AllowedFunctions.None;
            AllowedLogicalOperators = AllowedLogicalOperators.All;
            AllowedQueryOptions = AllowedQueryOptions.Filter
                          | AllowedQueryOptions.Select
                          | AllowedQueryOptions.Top
                          | AllowedQueryOptions.SkipToken;
        }

    }
    #endregion
    /// <summary>Represents Odata service for system detector interface</summary>
    /// <remarks>Available as MELNOVO Historian API V2.0 and beyond</remarks>
    public class SystemDetectorV2Controller : ODataControllerBase
    {
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // The entity set is keyed by FQN alone, so an address by key names a detector by its
            // FQN only.
            modelBuilder.EntitySet<SystemDetectorEntity>("SystemDetector").EntityType.HasKey(detector => detector.FQN);
        }

        /// <summary>
        /// The custom attribute validates the query options before the action runs, and the OData
        /// layer can still apply them to the returned sequence.
        /// </summary>
        [SystemDetectorQueryable]
        public async Task<IEnumerable<SystemDetectorEntity>> Get(ODataQueryOptions opts)
        {
            try
            {
                // Authorization is checked before impersonation starts. A refusal is thrown inside
                // the try, so it also passes through the common exception handler and the finally
                // block.
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }
                this.ImpersonateUser();

                // The repository is fetched while impersonating, with the request's principal
                // passed in. A null repository is reported as 503 rather than as an empty result.
                var systemDetectorRepo = await this.RepositoryFactory.GetSystemDetectorRepositoryAsync(this.User);
                if (systemDetectorRepo == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                var systemDetectorParameters = new SystemDetectorParameters();
                // Translates the parsed $filter tree into fields of the parameters object, which
                // the repository uses to narrow its query. A request with no $filter passes a null
                // Filter here.
                SystemDetectorQueryBuilder.BuildWhereClause(opts.Filter, systemDetectorParameters);

                var systemDetectorModels = await systemDetectorRepo.GetAllForTenantAsync(systemDetectorParameters);

                // Projects each model to an entity with only FQN, RelatedFQN and Score. Select is
                // deferred, so the mapping runs when the result is enumerated, after this method
                // has returned.
                return systemDetectorModels.Select(systemDetector => new SystemDetectorEntity
                {
                    FQN = systemDetector.FQN,
                    RelatedFQN = systemDetector.RelatedFQN,
                    Score = systemDetector.Score
                });
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving system detector");
            }
            finally
            {
                // Impersonation is undone on every exit path, including the early throws before it
                // began.
                this.UndoImpersonateUser();
                // Runs in finally, so this error event is written on every call, successful or
                // not.
                ElleLixEventSource.Log.Error("Exception occured when getting system detector.", string.Empty);
            }
        }

        /// <summary>
        /// The bound parameter is not read. The body is parsed again from the raw request content
        /// so that it can be echoed back unchanged on success.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Post([FromBody] IEnumerable<SystemDetectorEntity> payloadToIgnore)
        {
            try
            {
                using (CancellationTokenSource cancellationSource = new CancellationTokenSource())
                {
                    // The 30000 ms limit (30 seconds) only reaches the upsert call through its
                    // token. Authorization, repository lookup and body reading are not covered by
                    // it.
                    cancellationSource.CancelAfter(30000);

                    // The response starts as 201 Created and keeps that status unless the
                    // repository reports a status outside the 2xx range.
                    var response = new HttpResponseMessage(HttpStatusCode.Created);

                    if (!this.IsUserAuthorized())
                    {
                        throw new HttpResponseException(HttpStatusCode.Unauthorized);
                    }

                    this.ImpersonateUser();

                    var systemDetectorRepo = await this.RepositoryFactory.GetSystemDetectorRepositoryAsync(this.User);
                    if (systemDetectorRepo == null)
                    {
                        throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                    }

                    // Get the raw JSON content.
                    string jsonPayload = await this.Request.Content.ReadAsStringAsync();
                    // Expects a wrapper object whose Value holds the detectors. A body that is a
                    // bare JSON array does not match this shape, and malformed JSON makes
                    // DeserializeObject throw into the catch below.
                    SystemDetectorPostPayload systemDetectorPayload = JsonConvert.DeserializeObject<SystemDetectorPostPayload>(jsonPayload);

                    // payload validation
                    if (systemDetectorPayload?.Value == null || systemDetectorPayload.Value.Any() == false)
                    {
                        // Rejects a missing body, a null Value or an empty Value list with 400
                        // before anything is sent to the repository.
                        throw new HttpResponseException(HttpStatusCode.BadRequest);
                    }

                    // Every detector is given the fixed Type "TagRelation"; the client cannot
                    // choose the type.
                    IEnumerable<Historian.Models.SystemDetector> systemDetectorsToBeUpserted = systemDetectorPayload.Value.Select(
                        systemDetectorEntity => new Historian.Models.SystemDetector
                        {
                            FQN = systemDetectorEntity.FQN,
                            RelatedFQN = systemDetectorEntity.RelatedFQN,
                            Score = systemDetectorEntity.Score,
                            Type = "TagRelation"
                        });

                    // ToList materializes the deferred projection once, so the Collection handed
                    // to the repository holds a fixed snapshot of the mapped models.
                    SystemDetectorResponse repoResponse = await systemDetectorRepo.UpsertAsync(new Collection<Historian.Models.SystemDetector>(systemDetectorsToBeUpserted.ToList()),
                        cancellationSource.Token);

                    // Ambiguous is 300, so any status below 200 or at 300 and above counts as a
                    // failure. For example, a repository 404 returns 404 with its ErrorMessage as
                    // the body, while 200 or 204 leaves the 201 and echoes the payload.
                    if (repoResponse.StatusCode < HttpStatusCode.OK || repoResponse.StatusCode >= HttpStatusCode.Ambiguous)
                    {
                        response.Content = new StringContent(repoResponse.ErrorMessage);
                        response.StatusCode = repoResponse.StatusCode;
                    }
                    else
                    {
                        response.Content = new StringContent(jsonPayload);
                    }

                    // Wraps the prepared message so Web API sends its status and body as is,
                    // without content negotiation.
                    return ResponseMessage(response);
                }
            }
            catch (Exception e)
            {
                // Any exception thrown inside the try, including the HttpResponseExceptions above,
                // is converted by the shared handler, and whatever it returns is thrown.
                throw CommonUtil.CommonExceptionHandler(e, "Error posting system detector");
            }
            finally
            {
                // Undone in every case, including when the method fails before impersonation
                // begins.
                this.UndoImpersonateUser();
                ElleLixEventSource.Log.Error("Exception occured when posting system detector.", string.Empty);
            }
        }
    }

    /// <summary>Represents OData service for System Parameters (Version V2.0)</summary>
    /// <remarks>Available as MELNOVO Historian API V2.0 and beyond</remarks>
    public class SystemParametersV2Controller : ODataControllerBase
    {
        /// <summary>
        /// Registers the SystemParameters set keyed by Name, which is the value the single-key Get
        /// receives.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            modelBuilder.EntitySet<V2.Entities.SystemParameter>("SystemParameters").EntityType.HasKey(systemParameter => systemParameter.Name);
        }

        /// <summary>
        /// Retrieves the available system parameters
        /// </summary>
        /// <param name="opts">Odata query options</param>
        /// <returns>System parameters</returns>
        [EnableQuery(AllowedQueryOptions = Query.AllowedQueryOptions.Filter | Query.AllowedQueryOptions.Expand
            | Query.AllowedQueryOptions.Select | Query.AllowedQueryOptions.Top | Query.AllowedQueryOptions.Skip
            | Query.AllowedQueryOptions.Format, AllowedLogicalOperators = Query.AllowedLogicalOperators.Or | Query.AllowedLogicalOperators.And | Query.AllowedLogicalOperators.Equal
       , AllowedArithmeticOperators = Query.AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<V2.Entities.SystemParameter>> Get(ODataQueryOptions opts)
        {
            // The cast is done before the try block, so an identity that is not a WindowsIdentity
            // fails here without going through the common exception handler.
            var windowsIdentity = (System.Security.Principal.WindowsIdentity)User.Identity;

            // it is unnecessary to check properties like IsAnonymous, IsAuthenticated or IsGuest.
            // he cannot have anything else other than WindowsIdentity.

            System.Security.Principal.WindowsImpersonationContext impersonationContext = null;

            try
            {
                // The repository is fetched under the service's own identity. Impersonation begins
                // only later, around the read.
                Historian.Repositories.ISystemParameterRepository systemParameterRepository = await this.RepositoryFactory.GetSystemParameterRepositoryAsync(User, this.GetPort(true));

                if (systemParameterRepository == null)
                {
                    // A missing repository yields an empty list instead of an error, unlike the
                    // key lookup below, which answers 404.
                    return new V2.Entities.SystemParameter[0];
                }

                // Top and skip are read and checked up front, then applied in memory after GetAll
                // returns the filtered set.
                int top = ODataV2.QueryHelper.PreValidateTop(opts);
                int skip = ODataV2.QueryHelper.PreValidateSkip(opts);
                // The OdataUriParser lowercases filter properties which causes issues for conditions that are case sensitive. Use the raw filter value
                // RawValue is not encoded by the time it reaches here. There is no need for an additional decode.
                string filter = opts.Filter?.RawValue;

                // Impersonation covers only the repository read and paging. The finally block
                // reverts it whether or not an exception occurs.
                impersonationContext = windowsIdentity.Impersonate();

                var systemParameters = systemParameterRepository.GetAll(filter, null);
                // Paging runs over whatever GetAll returned, so the repository applies the filter
                // but not skip or top.
                systemParameters = this.ApplySkipAndTop(systemParameters, skip, top);

                // ToArray forces mapping and enumeration while still impersonating, before the
                // finally block undoes it.
                return systemParameters.Select(V2.Entities.SystemParameter.FromModel).ToArray();
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving system parameters");
            }
            finally
            {
                // Null when the failure happened before impersonation started, so the
                // null-conditional skips Undo in that case.
                impersonationContext?.Undo();
            }
        }

        /// <summary>
        /// Looks up one parameter by its Name key. A missing repository and an unknown name both
        /// return 404.
        /// </summary>
        public async Task<IHttpActionResult> Get([FromODataUri] string key)
        {
            try
            {
                Historian.Repositories.ISystemParameterRepository systemParameterRepository = await this.RepositoryFactory.GetSystemParameterRepositoryAsync(User, this.GetPort(true));

                if (systemParameterRepository == null)
                {
                    return NotFound();
                }

                // The key is passed as received, with no DecodeKeyValue step, unlike the FQN keys
                // of tag extended properties.
                Historian.Models.SystemParameter systemParameterModel = await systemParameterRepository.GetSystemParameterByNameAsync(key);
                if (systemParameterModel == null)
                {
                    return NotFound();
                }


                return Ok(V2.Entities.SystemParameter.FromModel(systemParameterModel));
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving system parameters");
            }
        }

    }

    /// <summary>Represents Odata service for Tag Extended Properties.</summary>
    /// <remarks>Available as MELNOVO Historian API V2.0 and beyond</remarks>
    public class TagExtendedPropertiesV2Controller : ODataControllerBase
    {

        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // Registers the TagExtendedProperties set; the type configuration is kept so both key
            // parts can be declared.
            EntityTypeConfiguration<Entities.TagExtendedProperty> entityTypeConfiguration = modelBuilder.EntitySet<Entities.TagExtendedProperty>("TagExtendedProperties").EntityType;

            // Each HasKey call adds a key property, so the entity gets a composite key of FQN and
            // PropertyName. This matches the two-key Get, Put and Delete actions.
            entityTypeConfiguration.HasKey(property => property.FQN);
            entityTypeConfiguration.HasKey(property => property.PropertyName);
        }

        /// <summary>
        ///  Get all tag extended properties
        /// </summary>
        /// <param name="opts">ODataQueryOptions</param>
        /// <returns>All tag extended properties </returns>
        [ProcessQueryable]
        public async Task<IEnumerable<Entities.TagExtendedProperty>> Get(ODataQueryOptions opts)
        {
            // The token source bounds the repository call at 30 seconds and is cancelled in
            // finally once the request ends.
            using (CancellationTokenSource cancellationSource = new CancellationTokenSource())
            {
                cancellationSource.CancelAfter(30000);

                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    // Reads the nonstandard wwfilter query parameter with a case-sensitive key
                    // match. If it appears more than once, SingleOrDefault throws
                    // InvalidOperationException, which goes to the catch.
                    var customFilter = opts.Request.GetQueryNameValuePairs().SingleOrDefault(x => x.Key.Equals("wwfilter"));

                    var repo = await this.GetTagExtendedPropertiesRepository();
                    if (repo == null)
                    {
                        throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                    }

                    int top = ODataV2.QueryHelper.PreValidateTop(opts);
                    // Clamps the page size to at most 500; for example, $top=1000 becomes 500,
                    // while $top=50 stays 50.
                    top = top > 500 ? 500 : top;
                    int skip = ODataV2.QueryHelper.PreValidateSkip(opts);
                    string token = null;
                    if (!string.IsNullOrWhiteSpace(opts.RawValues.SkipToken))
                    {
                        //+ need to be replaced back, otherwise they'll be replaced with
                        //whitespace when sent to PowerBI.
                        token = ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
                    }
                    //The OdataUriParser lowercases filter properties which causes issues for conditions that are case sensitive. Use the raw filter value
                    //RawValue is not encoded by the time it reaches here. There is no need for an additional decode.
                    var properties = await repo.GetAllTagExtendedPropertiesAsync(cancellationSource.Token,
                        opts.Filter?.RawValue, customFilter.Equals(default(KeyValuePair<string, string>)) ? null : customFilter.Value, skipToken: token, take: top, skip: skip, ignoreDisabledTag: true);

                    var entities = properties.Select(Entities.TagExtendedProperty.FromModel);

                    // Stores the repository's continuation token under the key "SkipToken".
                    // Dictionary Add throws if that key is already present on the request.
                    Request.Properties.Add("SkipToken", properties.SkipToken);

                    return entities;
                }
                catch (Exception e)
                {
                    throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag extended properties");
                }
                finally
                {
                    // Cancelling after the work has finished stops the pending 30-second timer
                    // before the using block disposes the source.
                    cancellationSource.Cancel();
                    sw.Stop();
                    // Logs the elapsed time on success and on failure alike, since it runs in
                    // finally.
                    ElleLixEventSource.Log.Trace($"Tag extended properties retrieval took {sw.ElapsedMilliseconds} milliseconds.", string.Empty);
                }
            }
        }

        /// <summary>
        ///  Get tag extended property of the specified key
        /// </summary>
        /// <param name="keyFqn">Fully qualified name</param>
        /// <param name="keyPropertyName">property name</param>
        /// <returns>Corresponding tag extended property</returns>
        [ValidateModel("ElleLix.Historian.ODataV2.ModelValidators.TagExtendedPropertyValidator, ElleLix.Historian.ODataV2")]
        public async Task<IHttpActionResult> Get([FromODataUri] string keyFqn, [FromODataUri] string keyPropertyName)
        {
            // Fetches one property by its composite key under a 30-second cancellation source,
            // though the token is not passed to the repository call.
            using (CancellationTokenSource cancellationSource = new CancellationTokenSource())
            {
                cancellationSource.CancelAfter(30000);

                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    var repo = await this.GetTagExtendedPropertiesRepository();

                    if (repo == null)
                    {
                        // A missing repository returns 404 here, while the list Get, Post and Put
                        // answer 503 in the same case.
                        return NotFound();
                    }

                    // Only the FQN key is decoded; the property name key is passed as received.
                    var property = await repo.GetTagExtendedPropertyByNameAsync(DecodeKeyValue(keyFqn), keyPropertyName, true);
                    // Treats both a null result and a result with a blank FullyQualifiedName as
                    // not found.
                    if (string.IsNullOrWhiteSpace(property?.FullyQualifiedName))
                    {
                        return NotFound();
                    }

                    var response = Entities.TagExtendedProperty.FromModel(property);
                    return Ok(response);
                }
                catch (Exception e)
                {
                    throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag extended properties by key/value");
                }
                finally
                {
                    cancellationSource.Cancel();
                    sw.Stop();
                    ElleLixEventSource.Log.Trace($"Tag extended properties by key/value retrieval took {sw.ElapsedMilliseconds} milliseconds.", string.Empty);
                }
            }
        }

        /// <summary>
        /// Create a new tag extended property.
        /// </summary>
        /// <param name="tagExtendedProperty">The tag extended property to be created.</param>
        [ValidateModel("ElleLix.Historian.ODataV2.ModelValidators.TagExtendedPropertyValidator, ElleLix.Historian.ODataV2")]
        public async Task<IHttpActionResult> Post([FromBody] Entities.TagExtendedProperty tagExtendedProperty)
        {
            // Creates one property by wrapping it in a single-item list for the batch add call.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                var repo = await this.GetTagExtendedPropertiesRepository();
                if (repo == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                var model = new List<Historian.Models.TagExtendedProperty>()
                {
                    Entities.TagExtendedProperty.ToModel(tagExtendedProperty)
                };

                var result = await repo.AddTagExtendedPropertiesAsync(model);
                // Any status other than Failure counts as success, so a partial or other
                // non-failure outcome still returns 201.
                if (result.OperationStatus != Historian.Models.TagExtendedPropertyStatus.Failure)
                {// workaround until unc copy is fixed
                    if (string.Equals("location", tagExtendedProperty.PropertyName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(string.Empty, tagExtendedProperty.Text?.Trim()))
                    {
                        // Changes only the echoed response after the add has already run: a
                        // "location" property whose text is blank after trimming is returned as
                        // "/". Null text is left as null, because Trim is skipped and null does
                        // not equal the empty string.
                        tagExtendedProperty.Text = "/";
                    }
                    return Created(tagExtendedProperty);
                }

                // Reports the top-level ErrorMessage when there are no per-item results, otherwise
                // the first failed item's message. Either way the exception goes to the catch and
                // the common handler.
                if (result.FailedResults == null)
                {
                    throw new Exception(result.ErrorMessage);
                }
                else
                {
                    throw new Exception(result.FailedResults.FirstOrDefault().ErrorMessage);
                }
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error creating tag extended property");
            }
            finally
            {
                sw.Stop();
                ElleLixEventSource.Log.Trace($"Create tag extended properties took {sw.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// Update the provided tag extended property.
        /// </summary>
        /// <param name="keyFqn">Tag name of the property to update.</param>
        /// <param name="keyPropertyName">Name of the property to update.</param>
        /// <param name="tagExtendedProperty">New value for updating.</param>
        [ValidateModel("ElleLix.Historian.ODataV2.ModelValidators.TagExtendedPropertyValidator, ElleLix.Historian.ODataV2")]
        public async Task<IHttpActionResult> Put([FromODataUri] string keyFqn, [FromODataUri] string keyPropertyName, [FromBody] Entities.TagExtendedProperty tagExtendedProperty)
        {
            // Updates one property. The URI keys take precedence over any FQN or property name
            // given in the body.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                var repo = await this.GetTagExtendedPropertiesRepository();
                if (repo == null)
                {
                    throw new HttpResponseException(HttpStatusCode.ServiceUnavailable);
                }

                var model = new List<Historian.Models.TagExtendedProperty>();

                // Overwrites the body's key fields with the decoded URI keys, so the body cannot
                // redirect the update to another tag or property.
                tagExtendedProperty.FQN = DecodeKeyValue(keyFqn);
                tagExtendedProperty.PropertyName = keyPropertyName;

                model.Add(Entities.TagExtendedProperty.ToModel(tagExtendedProperty));

                var result = await repo.UpdateTagExtendedPropertiesAsync(model);
                // As in Post, any status other than Failure counts as success.
                if (result.OperationStatus != Historian.Models.TagExtendedPropertyStatus.Failure)
                {
                    // workaround until unc copy is fixed
                    if (string.Equals("location", tagExtendedProperty.PropertyName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(string.Empty, tagExtendedProperty.Text?.Trim()))
                    {
                        // Like Post, this rewrites only the response text; the stored value was
                        // already sent to the repository.
                        tagExtendedProperty.Text = "/";
                    }
                    return Ok(tagExtendedProperty);
                }

                if (result.FailedResults == null)
                {
                    throw new Exception(result.ErrorMessage);
                }

                // Reached only when FailedResults is not null, so the first failed item's message
                // becomes the exception text.
                throw new Exception(result.FailedResults.FirstOrDefault().ErrorMessage);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error updating tag extended property");
            }
            finally
            {
                sw.Stop();
                ElleLixEventSource.Log.Trace($"Update tag extended properties took {sw.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// Delete specified tag extended property.
        /// </summary>
        /// <param name="keyFqn">Tag name.</param>
        /// <param name="keyPropertyName">Property name to delete.</param>
        [ValidateModel("ElleLix.Historian.ODataV2.ModelValidators.TagExtendedPropertyValidator, ElleLix.Historian.ODataV2")]
        public async Task<IHttpActionResult> Delete([FromODataUri] string keyFqn, [FromODataUri] string keyPropertyName)
        {
            // Deletes one property by its composite key. The property is built with only its key
            // fields set, because the delete call needs nothing else.
            using (CancellationTokenSource cancellationSource = new CancellationTokenSource())
            {
                cancellationSource.CancelAfter(30000);

                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    var repo = await this.GetTagExtendedPropertiesRepository();
                    if (repo == null)
                    {
                        return NotFound();
                    }

                    List<Historian.Models.TagExtendedProperty> propertiesToDelete = new List<Historian.Models.TagExtendedProperty>();
                    Historian.Models.TagExtendedProperty property = new Historian.Models.TagExtendedProperty
                    {
                        FullyQualifiedName = DecodeKeyValue(keyFqn),
                        PropertyName = keyPropertyName
                    };
                    propertiesToDelete.Add(property);

                    var deleteTagResult = await repo.DeleteTagExtendedPropertiesAsync(propertiesToDelete);
                    // Unlike Post and Put, only an exact Success status counts here; any other
                    // status falls through to the exception paths below.
                    if (deleteTagResult.OperationStatus == Historian.Models.TagExtendedPropertyStatus.Success)
                    {
                        // Uses the status code the repository reports together with a fixed
                        // plain-text confirmation body.
                        HttpResponseMessage response = new HttpResponseMessage(deleteTagResult.StatusCode);
                        response.Content = new StringContent("Deleted tag extended property successfully");

                        return ResponseMessage(response);
                    }

                    if (deleteTagResult.FailedResults == null)
                    {
                        throw new Exception(deleteTagResult.ErrorMessage);
                    }
                    else
                    {
                        throw new Exception(deleteTagResult.FailedResults.FirstOrDefault().ErrorMessage);
                    }
                }
                catch (Exception e)
                {
                    // Includes both raw keys, before decoding, in the handler's message.
                    throw CommonUtil.CommonExceptionHandler(e, $"Deleting tag extended properties failed, fqn: {keyFqn}, propertyname: {keyPropertyName}");
                }
                finally
                {
                    cancellationSource.Cancel();
                    sw.Stop();
                    ElleLixEventSource.Log.Trace($"Deleting Tag extended properties by key retrieval took {sw.ElapsedMilliseconds} milliseconds.", string.Empty);
                }
            }
        }

        /// <summary>
        /// Shared by all tag extended property actions: it refuses unauthorized callers with 401
        /// before asking the factory for a repository. The caller decides what a null repository
        /// means.
        /// </summary>
        private async Task<Historian.Repositories.ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepository()
        {
            if (this.IsUserAuthorized() == false)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            return await this.RepositoryFactory.GetTagExtendedPropertiesRepositoryAsync(this.User);
        }

    }
}
