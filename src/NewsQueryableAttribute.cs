/*
 * Restricts and applies the OData queries for news. Only $filter, $select and $orderby are
 * allowed; $top and $skiptoken are rejected too. Filters may use equality joined by and/or, with
 * no functions or arithmetic. ValidateQuery checks these limits before base validation. ApplyQuery
 * filters, records the select clause on the request and then orders, adding no Take, so all
 * matching rows come back in one response.
 */
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using System.Linq;
using System.Net.Http;

namespace ElleLix.Historian.ODataV2
{
    public class NewsQueryableAttribute : EnableQueryAttribute
    {
        public NewsQueryableAttribute()
        {
            // OData URL and header query validation rules                   
            MaxNodeCount = 1000;
            AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            AllowedFunctions = AllowedFunctions.None;
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal;
            AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy;
        }

        public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            // MaxNodeCount is read from the property, so the 1000 node limit set in the
            // constructor applies here.
            var settings = new ODataValidationSettings
            {
                AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy,
                AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
                AllowedFunctions = AllowedFunctions.None,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None,
                MaxNodeCount = MaxNodeCount,
            };
            queryOptions.Validate(settings);

            base.ValidateQuery(request, queryOptions);
        }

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

            if (queryOptions.SelectExpand != null)
            {
                // The select is not applied to the queryable; only the clause is stored on the
                // request. The rows therefore keep their full element type, and output shaping
                // depends on that stored clause.
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
            }

            if (queryOptions.OrderBy != null)
            {
                // Ordering can run after the select step because the queryable was never
                // projected.
                queryable = queryOptions.OrderBy.ApplyTo(queryable, settings);
            }

            return queryable;
        }
    }
}
