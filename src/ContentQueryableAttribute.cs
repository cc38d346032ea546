using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace ElleLix.Historian.ODataV2
{
    /// <summary>
    /// Limits content queries like the comment attribute does, but allows the contains function, any
    /// over Keywords, and only Equal among the comparisons.
    /// </summary>
    public class ContentQueryableAttribute : EnableQueryAttribute
    {
        public ContentQueryableAttribute()
        {
            // OData URL and header query validation rules                   
            MaxNodeCount = 1000;
            AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            AllowedFunctions = AllowedFunctions.Contains | AllowedFunctions.Any;
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal;
            AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.SkipToken;
        }
       
        /// <summary>
        /// These settings repeat the constructor's, so keep both in step.
        /// </summary>
        public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            var settings = new ODataValidationSettings
            {
                AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.SkipToken,
                AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                AllowedFunctions = AllowedFunctions.Contains | AllowedFunctions.Any,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None,
                MaxNodeCount = MaxNodeCount,                
            };
            queryOptions.Validate(settings);

            base.ValidateQuery(request, queryOptions);
        }

        /// <summary>
        /// Filter, orderby and select run before the limit, so the cap counts filtered and ordered
        /// rows.
        /// </summary>
        public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            var settings = new ODataQuerySettings
            {
                EnableConstantParameterization = EnableConstantParameterization,
                EnsureStableOrdering = EnsureStableOrdering
            };

            // Apply the query
            if (queryOptions.Filter != null)
            {
                queryable = queryOptions.Filter.ApplyTo(queryable, settings);
            }

            if (queryOptions.OrderBy != null)
            {
                queryable = queryOptions.OrderBy.ApplyTo(queryable, settings);
            }

            if (queryOptions.SelectExpand != null)
            {
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
                queryable = queryOptions.SelectExpand.ApplyTo(queryable, settings);
            }

            // Content results are capped at 500 rows, without applying the options above again. A
            // missing $top or one above 500 gets paged at 500, for example $top=800 returns 500
            // rows and a next link.
            if (queryOptions.Top == null || queryOptions.Top.Value > 500)
            {
                queryable = queryable.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Take), new[] { queryable.ElementType }, queryable.Expression, Expression.Constant(500)));
            }
            else
            {
                queryable = queryOptions.Top.ApplyTo(queryable, settings);
            }

            return queryable;
        }
    }
}
