/*
 * Restricts and runs OData queries for an action. The constructor sets the limits on operators,
 * functions and options. ValidateQuery checks the request against a wider option set and then
 * against the constructor's limits. For the TagExtendedProperties segment, it also swaps in a
 * RestrictiveFilterByQueryValidator and accepts or rejects the filter by the property names that
 * validator reports. ApplyQuery applies the filter and ordering itself and hands the select/expand
 * clause to the request.
 */
using System;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Query.Validators;

namespace ElleLix.Historian.ODataV2
{
  public class ProcessQueryableAttribute : EnableQueryAttribute
  {
    /// <summary>
    /// Every instance shares this, and only the restrictive filter validator receives it. It caps
    /// $top at 100000.
    /// </summary>
    private static DefaultQuerySettings QuerySettings = new DefaultQuerySettings()
    {
      EnableCount = true,
      EnableExpand = true,
      EnableFilter = true,
      EnableOrderBy = true,
      EnableSelect = true,
      MaxTop = 100000
    };
    public ProcessQueryableAttribute()
    {
      // ValidateQuery reads this back, so both validation passes use the same node limit.
      this.MaxNodeCount = 1000;

      // Because we dont support any of this...
      this.AllowedArithmeticOperators = AllowedArithmeticOperators.None;
      this.AllowedFunctions = AllowedFunctions.AllFunctions;

      // Only comparisons and And/Or are allowed, so an operator such as ne in $filter fails base
      // validation.
      this.AllowedLogicalOperators = AllowedLogicalOperators.Equal |
                                     AllowedLogicalOperators.GreaterThan |
                                     AllowedLogicalOperators.GreaterThanOrEqual |
                                     AllowedLogicalOperators.LessThan |
                                     AllowedLogicalOperators.Or |
                                     AllowedLogicalOperators.And |
                                     AllowedLogicalOperators.LessThanOrEqual;

      // Apply is absent here, so base.ValidateQuery still rejects $apply even though the first
      // pass in ValidateQuery admits it.
      this.AllowedQueryOptions = AllowedQueryOptions.Filter |
                                 AllowedQueryOptions.Top |
                                 AllowedQueryOptions.Skip |
                                 AllowedQueryOptions.OrderBy |
                                 AllowedQueryOptions.Select |
                                 AllowedQueryOptions.Count |
                                 AllowedQueryOptions.Expand |
                                 AllowedQueryOptions.Format |
                                 AllowedQueryOptions.SkipToken;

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
                                 AllowedQueryOptions.Top |
                                 AllowedQueryOptions.Skip |
                                 AllowedQueryOptions.OrderBy |
                                 AllowedQueryOptions.Select |
                                 AllowedQueryOptions.Count |
                                 AllowedQueryOptions.Expand |
                                 AllowedQueryOptions.Format |
                                 AllowedQueryOptions.SkipToken |
                                 AllowedQueryOptions.Apply,
        AllowedFunctions = AllowedFunctions.AllFunctions,
        MaxNodeCount = MaxNodeCount
      };
      queryOptions.Validate(validationSettings);
      //restrictive search of PropertyName,Text and Value
      RestrictiveFilterByQueryValidator tagPropertiesValidator = null;
      // Uri.Segments keeps trailing slashes, so for /odata/v2/TagExtendedProperties the fourth
      // element is exactly TagExtendedProperties and matches, while a key appended to that segment
      // makes it differ and skips the extra checks.
      if (queryOptions.Filter != null && string.Equals(request.RequestUri.Segments[3], "TagExtendedProperties", StringComparison.InvariantCultureIgnoreCase))
      {
        tagPropertiesValidator = new RestrictiveFilterByQueryValidator(QuerySettings);
        // The validator must be attached before base.ValidateQuery, because that call runs it over
        // the filter and fills QueryProperties.
        queryOptions.Filter.Validator = tagPropertiesValidator;
      }
      base.ValidateQuery(request, queryOptions);
      if (tagPropertiesValidator != null)
      {
        // If no names were recorded, nothing is checked. Otherwise a lone name other than FQN
        // fails, PropertyName without Text or Value fails, and Text or Value without PropertyName
        // fails. So {FQN} and {PropertyName, Value} pass, {Text} fails the first rule and {Value,
        // FQN} fails the last.
        if (tagPropertiesValidator.QueryProperties.Count > 0)
        {
          if (tagPropertiesValidator.QueryProperties.Count == 1 && tagPropertiesValidator.QueryProperties.FirstOrDefault() != "FQN")
          {
            throw new Microsoft.OData.ODataException("Filter with only " + tagPropertiesValidator.QueryProperties.FirstOrDefault() + " is not valid");
          }
          else if (tagPropertiesValidator.QueryProperties.Contains("PropertyName") && !tagPropertiesValidator.QueryProperties.Contains("Text") && !tagPropertiesValidator.QueryProperties.Contains("Value"))
          {
            throw new Microsoft.OData.ODataException("Filter with PropertyName should contain value/text property");
          }
          else if (tagPropertiesValidator.QueryProperties.Contains("Value") || tagPropertiesValidator.QueryProperties.Contains("Text"))
          {
            if (!tagPropertiesValidator.QueryProperties.Contains("PropertyName"))
            {
              throw new Microsoft.OData.ODataException("Filter with value/text should contain PropertyName property");
            }
          }
        }
      }
    }

    /// <summary>
    /// aplly query on input query
    /// </summary>
    /// <param name="queryable">ODataV2 entity property</param>
    /// <param name="queryOptions">Odata query options</param>
    /// <returns>filterd data</returns>
    public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
    {
      // Passes the attribute's parameterization and stable-ordering flags into each ApplyTo call
      // below.
      ODataQuerySettings settings = new ODataQuerySettings()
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
        // Select/expand is not applied to the queryable; the parsed clause is stored on the
        // request's OData properties instead.
        queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
      }
      if (queryOptions.OrderBy != null)
      {
        queryable = queryOptions.OrderBy.ApplyTo(queryable, settings);
      }
      if (queryOptions.Count != null)
      {
        // The whole option set is applied only when $count is present, and that is the only place
        // in this method where $top and $skip take effect.
        queryable = queryOptions.ApplyTo(queryable, settings);
      }
      return queryable;
    }
  }
}
