namespace ElleLix.Historian
{
    using System.Collections.Generic;
    using System.Web.Http.Controllers;

    /// <summary>
    /// Checks the arguments of an action before it runs; null or no responses means valid.
    /// </summary>
    public interface IEntityValidator
    {
        IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext);

        IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext);

        IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext);
    }

    /// <summary>
    /// One failed check.
    /// </summary>
    public class EntityValidationResponse
    {
        public string PropertyName { get; set; }

        public string ErrorMessage { get; set; }
    }
}
