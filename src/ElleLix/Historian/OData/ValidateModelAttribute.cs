namespace ElleLix.Historian.OData
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;

    /// <summary>
    /// Runs the validator of the action before it: GetValidate for GET and DELETE, PostValidate
    /// for POST, PutValidate for PUT and PATCH. Any failed check answers 400 with the list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ValidateModelAttribute : ActionFilterAttribute
    {
        private readonly Type validatorType;

        public ValidateModelAttribute(Type validatorType)
        {
            this.validatorType = validatorType;
        }

        /// <summary>
        /// Names the validator as "Namespace.Type[, Assembly]"; without an assembly the type is
        /// looked for in this assembly.
        /// </summary>
        public ValidateModelAttribute(string validatorTypeName)
        {
            this.validatorType = Type.GetType(validatorTypeName, true);
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var validator = (IEntityValidator)Activator.CreateInstance(this.validatorType);
            var method = actionContext.Request.Method.Method.ToUpperInvariant();
            var errors = method == "POST" ? validator.PostValidate(actionContext)
                : method == "PUT" || method == "PATCH" ? validator.PutValidate(actionContext)
                : validator.GetValidate(actionContext);
            if (errors != null && errors.Any())
            {
                // OData controllers keep only the OData formatters, which cannot write the list.
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, errors.ToList(), new JsonMediaTypeFormatter());
            }
        }
    }
}
