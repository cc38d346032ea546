/*
 * Query attribute for location queries that caps query trees at 1000 nodes, forbids arithmetic,
 * and allows only a few string functions, and, or and eq.
 */
using System.Web;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;

namespace ElleLix.Historian.ODataV2.V2
{
    public sealed class LocationQueryableAttribute : EnableQueryAttribute
    {
        public LocationQueryableAttribute()
        {
            MaxNodeCount = 1000;
            AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            AllowedFunctions = AllowedFunctions.StartsWith | AllowedFunctions.EndsWith | AllowedFunctions.Contains
                | AllowedFunctions.Substring | AllowedFunctions.ToLower | AllowedFunctions.ToUpper;
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal;
            // $skip, $orderby and $expand are not listed, so requests that use them fail
            // validation.
            AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Select | AllowedQueryOptions.Top | AllowedQueryOptions.SkipToken;
        }
    }
}
