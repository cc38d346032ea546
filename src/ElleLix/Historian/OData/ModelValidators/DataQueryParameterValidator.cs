namespace ElleLix.Historian.OData.ModelValidators
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.Controllers;
    using ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// Checks the bodies of process value and summary queries; GET and PUT carry none.
    /// </summary>
    public class DataQueryParameterValidator : IEntityValidator
    {
        /// <summary>
        /// The most tags one request may name.
        /// </summary>
        public const int MaxTagsAllowedInQueries = 100;

        private const string Parameter = "dataQueryParameter";

        public IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext)
        {
            return null;
        }

        /// <summary>
        /// The body must name tags (FQN) or a TagFilter, at most MaxTagsAllowedInQueries tags,
        /// and a start no later than its end.
        /// </summary>
        public IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext)
        {
            var errors = new List<EntityValidationResponse>();
            actionContext.ActionArguments.TryGetValue(Parameter, out var argument);
            var query = argument as DataQueryParameter;
            if (query == null)
            {
                errors.Add(new EntityValidationResponse { PropertyName = Parameter, ErrorMessage = "The post request body cannot be null." });
                return errors;
            }

            if ((query.FQN == null || !query.FQN.Any()) && string.IsNullOrWhiteSpace(query.TagFilter))
            {
                errors.Add(new EntityValidationResponse { PropertyName = "FQN", ErrorMessage = "Either FQN or TagFilter must be given." });
            }
            else if (query.FQN != null && query.FQN.Count() > MaxTagsAllowedInQueries)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "FQN", ErrorMessage = "FQN list cannot exceed " + MaxTagsAllowedInQueries + " in single request" });
            }

            if (query.StartDateTime.HasValue && query.EndDateTime.HasValue && query.StartDateTime.Value > query.EndDateTime.Value)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "StartDateTime", ErrorMessage = "StartDateTime is greater than EndDateTime" });
            }

            return errors;
        }

        public IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext)
        {
            return null;
        }
    }
}
