/*
 * Restricts and runs OData queries for a tag-suggestion action and caps its results at 101 rows.
 * The constructor sets the node limit, the operators and the options. ValidateQuery runs a wider
 * first pass, then base validation against the constructor's settings. ApplyQuery applies the
 * filter and ordering and stores the select/expand clause on the request. It then either applies
 * the requested $top or falls back to a page of 101 rows.
 */
using System.Linq;
using System.Net.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;

namespace ElleLix.Historian.ODataV2
{
  /// <summary>
  /// Action filter for OData
  /// </summary>
  public class TagSuggestQueryableAttribute : EnableQueryAttribute
  {
    /// <summary>
    /// Constructor with Apply settings
    /// </summary>
    public TagSuggestQueryableAttribute()
    {
      this.MaxNodeCount = 1000;
      // Because we dont support any of this...
      this.AllowedArithmeticOperators = AllowedArithmeticOperators.None;

      // Only Equal, And and Or are allowed, so range comparisons such as gt or lt fail base
      // validation.
      this.AllowedLogicalOperators = AllowedLogicalOperators.Equal |
                                     AllowedLogicalOperators.Or |
                                     AllowedLogicalOperators.And;

      // Skip and Count are left out here, so base.ValidateQuery rejects them even though the first
      // pass in ValidateQuery admits them.
      this.AllowedQueryOptions = AllowedQueryOptions.Filter |
                                 AllowedQueryOptions.Top |
                                 AllowedQueryOptions.OrderBy |
                                 AllowedQueryOptions.Select |
                                 AllowedQueryOptions.Expand |
                                 AllowedQueryOptions.Format;

    }

    /// <summary>
    /// Overrides the Validation of web request 
    /// </summary>
    /// <param name="request">current http request</param>
    /// <param name="queryOptions">Odata query options</param>
    public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
    {

      var validationSettings = new ODataValidationSettings()
      {
        AllowedQueryOptions = AllowedQueryOptions.Filter |
                                 AllowedQueryOptions.OrderBy |
                                 AllowedQueryOptions.Select |
                                 AllowedQueryOptions.Top |
                                 AllowedQueryOptions.Skip |
                                 AllowedQueryOptions.Count |
                                 AllowedQueryOptions.Expand |
                                 AllowedQueryOptions.Format |
                                 AllowedQueryOptions.Apply,
        AllowedFunctions = AllowedFunctions.AllFunctions,
        MaxNodeCount = 1000
      };

      // This first pass allows $apply, $skip and $count. The base call that follows then holds the
      // request to the constructor's narrower set.
      queryOptions.Validate(validationSettings);
      base.ValidateQuery(request, queryOptions);
    }

    /// <summary>
    /// apllying query on input query
    /// </summary>
    /// <param name="queryable">ODataV2 entity property</param>
    /// <param name="queryOptions">Odata orderby options</param>
    /// <returns>filterd data</returns>
    public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
    {
      ODataQuerySettings settings = new ODataQuerySettings
      {
        EnableConstantParameterization = EnableConstantParameterization,
        EnsureStableOrdering = EnsureStableOrdering
      };

      if (queryOptions.Filter != null)
      {
        queryable = queryOptions.Filter.ApplyTo(queryable, settings);
      }
      if (queryOptions.SelectExpand != null)
      {
        // The clause is stored on the request rather than applied to the queryable.
        queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
      }
      if (queryOptions.OrderBy != null)
      {
        queryable = queryOptions.OrderBy.ApplyTo(queryable, settings);
      }
      // For example, $top=50 takes 50 rows through Top.ApplyTo, while $top=500 or no $top goes
      // through the full ApplyTo with a PageSize of 101, so at most 101 rows come back.
      if(queryOptions.Top == null || queryOptions.Top.Value>101)
      {
        // This path uses fresh settings with only PageSize set, not the settings built above.
        queryable = queryOptions.ApplyTo(queryable,new ODataQuerySettings { PageSize = 101 });
      }
      else 
      {
        queryable = queryOptions.Top.ApplyTo(queryable, settings);
      }
      return queryable;
    }
  }
}
