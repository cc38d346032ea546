/*
 * Restricts and applies the OData queries of the endpoint it decorates. The constructor sets the
 * limits. ValidateQuery checks the incoming options against matching ODataValidationSettings
 * before the base check runs. ApplyQuery applies filter, orderby, select and a row cap itself
 * instead of leaving that to the base class. Filters may only use comparisons joined with and/or,
 * with no arithmetic and no functions. Any query option other than filter, select, orderby, top
 * and skiptoken is rejected. A query whose parsed tree exceeds 1000 nodes fails validation.
 */
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace ElleLix.Historian.ODataV2
{
    public class CommentQueryableAttribute : EnableQueryAttribute
    {
        public CommentQueryableAttribute()
        {
            // OData URL and header query validation rules                   
            MaxNodeCount = 1000;
            AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            AllowedFunctions = AllowedFunctions.None;
            // Not and the not-equal comparison are left out of this set, so a filter using ne or
            // not fails validation.
            AllowedLogicalOperators = AllowedLogicalOperators.Or
                                      | AllowedLogicalOperators.And
                                      | AllowedLogicalOperators.Equal
                                      | AllowedLogicalOperators.GreaterThan
                                      | AllowedLogicalOperators.GreaterThanOrEqual
                                      | AllowedLogicalOperators.LessThan
                                      | AllowedLogicalOperators.LessThanOrEqual;
            // $skip, $count, $expand and any other option not listed here are rejected.
            AllowedQueryOptions = AllowedQueryOptions.Filter
                                  | AllowedQueryOptions.Select
                                  | AllowedQueryOptions.OrderBy
                                  | AllowedQueryOptions.Top
                                  | AllowedQueryOptions.SkipToken;
        }

        public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            // These settings repeat the constructor's limits. MaxNodeCount is read from the
            // property, so changing it on the attribute affects this check too.
            var settings = new ODataValidationSettings
            {
                AllowedQueryOptions = AllowedQueryOptions.Filter
                                      | AllowedQueryOptions.Select
                                      | AllowedQueryOptions.OrderBy
                                      | AllowedQueryOptions.Top
                                      | AllowedQueryOptions.SkipToken,
                AllowedLogicalOperators = AllowedLogicalOperators.Or
                                          | AllowedLogicalOperators.And
                                          | AllowedLogicalOperators.Equal
                                          | AllowedLogicalOperators.GreaterThan
                                          | AllowedLogicalOperators.GreaterThanOrEqual
                                          | AllowedLogicalOperators.LessThan
                                          | AllowedLogicalOperators.LessThanOrEqual,
                AllowedFunctions = AllowedFunctions.None,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None,
                MaxNodeCount = MaxNodeCount,
            };
            // Validate throws on the first disallowed option or operator, so base.ValidateQuery
            // only runs for queries that pass these settings.
            queryOptions.Validate(settings);

            base.ValidateQuery(request, queryOptions);
        }

        /// <summary>
        /// Steps run in a fixed order: filter, then orderby, then select, then the page or top
        /// limit. The cap therefore applies to the already filtered and ordered rows.
        /// </summary>
        public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            // Only parameterization and stable ordering are taken from the attribute; every other
            // query setting keeps its default.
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

            if(queryOptions.SelectExpand != null)
            {
                // The serializer reads this clause from the request to know which properties the
                // projected rows carry.
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
                queryable = queryOptions.SelectExpand.ApplyTo(queryable, settings);
            }

            // A missing $top, or one above BaseComment.PageSize, caps the result at one page; the
            // serializer links the next page from the skip token. The options applied above are
            // not applied again. A $top at or below the page size is applied as given.
            if (queryOptions.Top == null || queryOptions.Top.Value > V2.Entities.BaseComment.PageSize)
            {
                // The queryable is untyped, so Take is built as an expression call over its
                // ElementType. This keeps the cap inside the provider's query, after the filter,
                // order and select steps.
                queryable = queryable.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Take), new[] { queryable.ElementType }, queryable.Expression, Expression.Constant(V2.Entities.BaseComment.PageSize)));
            }
            else
            {
                // A $top exactly equal to PageSize also takes this branch and is applied as
                // requested.
                queryable = queryOptions.Top.ApplyTo(queryable, settings);
            }

            return queryable;
        }
    }
}
