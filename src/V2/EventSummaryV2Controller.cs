using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Tracing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;

namespace ElleLix.Historian.ODataV2.V2
{
    /// <summary>
    /// Query attribute for event summaries: paged at 100 rows, and only filter, orderby and
    /// select/expand are applied here.
    /// </summary>
    public class EventSummaryQueryableAttribute : EnableQueryAttribute
    {
        /// <summary>
        /// This static DefaultQuerySettings is not referenced in the members shown; the limits in
        /// force come from the constructor and ValidateQuery.
        /// </summary>
        private static DefaultQuerySettings QuerySettings = new DefaultQuerySettings
        {
            EnableCount = true,
            EnableExpand = true,
            EnableFilter = true,
            EnableOrderBy = true,
            EnableSelect = true,
            MaxTop = 100
        };

        public EventSummaryQueryableAttribute()
        {
            AllowedArithmeticOperators =
                AllowedArithmeticOperators.None;


            AllowedFunctions =
                AllowedFunctions.AllFunctions;

            AllowedLogicalOperators =
                AllowedLogicalOperators.All;

            AllowedQueryOptions =
                AllowedQueryOptions.Filter
                | AllowedQueryOptions.Expand
                | AllowedQueryOptions.Select
                | AllowedQueryOptions.OrderBy
                | AllowedQueryOptions.Top
                | AllowedQueryOptions.Skip
                | AllowedQueryOptions.Format
                | AllowedQueryOptions.SkipToken;

            // The page size is copied into the settings built in ApplyQuery, so results are paged
            // at 100 rows.
            PageSize = 100;
            MaxNodeCount = 1000;
        }

        /// <summary>
        /// Default attribute disposes the http request object after ActionExecuted event
        /// which prevents the underlying stream to be consumed by the controller
        /// </summary>
        /// <param name="actionExecutedContext"></param>
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
        }

        /// <summary>
        /// Validation runs twice: first with looser settings allowing all supported options and
        /// functions, then with the attribute's own limits in the base call, so both must pass.
        /// </summary>
        public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            var queryValidationSettings = new ODataValidationSettings
            {
                AllowedQueryOptions = AllowedQueryOptions.Supported,

                AllowedFunctions = AllowedFunctions.AllFunctions,

                MaxNodeCount = 1000
            };

            queryOptions.Validate(queryValidationSettings);

            // Validating from base
            base.ValidateQuery(request, queryOptions);
        }

        /// <summary>
        /// Applies only the Filter, OrderBy and Expand/Select query options
        /// </summary>
        /// <param name="queryable"></param>
        /// <param name="queryOptions"></param>
        /// <returns></returns>
        public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            var querysettings = new ODataQuerySettings();
            querysettings.EnableConstantParameterization = EnableConstantParameterization;
            querysettings.EnsureStableOrdering = EnsureStableOrdering;
            querysettings.PageSize = PageSize;

            // Filter and orderby are applied before select/expand, which narrows the rows to its
            // projection. $top, $skip and $skiptoken pass validation but are not applied here,
            // leaving only PageSize to limit the rows.
            if (queryOptions.Filter != null)
            {
                queryable = queryOptions.Filter.ApplyTo(queryable, querysettings);
            }

            if (queryOptions.OrderBy != null)
            {
                queryable = queryOptions.OrderBy.ApplyTo(queryable, querysettings);
            }

            // The parsed select/expand clause is stored on the request before it is applied so the
            // serializer uses the same projection.
            if (queryOptions.SelectExpand != null)
            {
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
                queryable = queryOptions.SelectExpand.ApplyTo(queryable, querysettings);
            }

            return queryable;
        }

        public override object ApplyQuery(object entity, ODataQueryOptions queryOptions)
        {
            return base.ApplyQuery(entity, queryOptions);
        }
    }

    /// <summary>
    /// This controller defines the EventSummary operations. 
    /// Only Get is supported for this entity.
    /// </summary>
    public class EventSummaryV2Controller : ODataControllerBase
    {

        #region Generic Controller Functions

        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            modelBuilder.EntitySet<EventSummary>("EventSummary").EntityType.HasKey(summary => summary.GroupBy);
        }

        /// <summary>
        /// This Get uses a plain EnableQuery with all options allowed, not
        /// EventSummaryQueryableAttribute.
        /// </summary>
        [EnableQueryAttribute(
            AllowedQueryOptions =
                   Microsoft.AspNet.OData.Query.AllowedQueryOptions.All,
               MaxNodeCount = 1000)]
        public IEnumerable<EventSummary> Get(ODataQueryOptions opts)
        {
            // The task is not awaited, so the null check only catches a null task; a null
            // repository inside it fails at .Result.
            var repo = RepositoryFactory.GetEventSummaryRepositoryAsync();
            if (repo == null)
            {
                ElleLixEventSource.Log.Trace("Event Summary Repository is null", "");
                return Array.Empty<EventSummary>();
            }

            // opts and the user go to the repository, which applies the query itself.
            return repo.Result.GetEventSummary(opts,this.User).Select(EventSummary.FromModel);
        }

        #endregion
    }

}
