/*
 * Validates the body of a tag POST request, read from the action argument named
 * metaDataQueryParameter. Returns the errors found, or an empty list when the body passes. Exactly
 * one branch is checked: query first, then properties for an edit, then delete. A body that sets
 * several of these is judged only by the first one present. Each branch limits its tag count to
 * DataQueryParameterValidator.MaxTagsAllowedInQueries. GET and PUT validation return null rather
 * than a list.
 */
using Microsoft.AspNet.OData.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http.Controllers;
using ElleLix.Historian.ODataV2.V2.Entities;
using Newtonsoft.Json;
using ElleLix.Historian.OData.ModelValidators;

namespace ElleLix.Historian.ODataV2
{
    public class TagValidator : IEntityValidator
    {
        /// <summary>
        /// Serves both as the key read from ActionArguments, so it must match the action's
        /// parameter name, and as the PropertyName of every error this class reports.
        /// </summary>
        private const string MetadataQueryParameter = "metaDataQueryParameter";

        public IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext)
        {
            // GET requests get no checks, and the caller receives null, not an empty list.
            return null;
        }

        public IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext)
        {
            var errorDetails = new List<EntityValidationResponse>();
            // TryGetValue leaves argument null when the key is absent. The as cast gives null for
            // a body of another type. Both cases end in the null-body error below.
            actionContext.ActionArguments.TryGetValue(MetadataQueryParameter, out var argument);
            var tagPostParameter = argument as TagPostParameter;

            if (tagPostParameter == null)
            {
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "The post request body cannot be null." });
                return errorDetails;
            }

            if (tagPostParameter.Query != null)
                TagValidator.ValidatePostQueryParameter(errorDetails, tagPostParameter);
            else if (tagPostParameter.Properties != null)
                TagValidator.ValidatePostEditParameter(errorDetails, tagPostParameter);
            else if (tagPostParameter.Delete != null)
                this.ValidateDeleteParameter(errorDetails, tagPostParameter);
            else
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "Either query, delete or properties must be set for the post method" });
            return errorDetails;
        }

        public IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext)
        {
            return null;
        }

        private static void ValidatePostQueryParameter(List<EntityValidationResponse> errorDetails, TagPostParameter tagPostParameter)
        {
            // A query passes with at least one FQN, or with no FQNs but some TagIds or
            // FilterParameters. For example, an empty FQN list with one TagId passes. Only the FQN
            // list is checked against the cap.
            if (tagPostParameter.Query.FQN == null || tagPostParameter.Query.FQN.Count() == 0)
            {
                if ((tagPostParameter.Query.TagId == null || tagPostParameter.Query.TagId.Count() == 0) && (tagPostParameter.Query.FilterParameters == null || tagPostParameter.Query.FilterParameters.Any() == false))
                {
                    errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "Either FQN list or FilterParameters should exist in the post query" });
                    return;
                }
            }
            else if (tagPostParameter.Query.FQN.Count() > DataQueryParameterValidator.MaxTagsAllowedInQueries)
            {
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "FQN list cannot exceed " + DataQueryParameterValidator.MaxTagsAllowedInQueries + " in single request" });
                return;
            }
        }

        private static void ValidatePostEditParameter(List<EntityValidationResponse> errorDetails, TagPostParameter tagPostParameter)
        {
            // An empty Properties list fails. Otherwise the cap counts distinct FQNs, not entries:
            // three property edits spread over two FQNs count as two tags.
            if (tagPostParameter.Properties == null || tagPostParameter.Properties.Count() == 0)
            {
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "Properties cannot be empty in the post query" });
                return;
            }
            else if (tagPostParameter.Properties.GroupBy(tag => tag.FQN).Count() > DataQueryParameterValidator.MaxTagsAllowedInQueries)
            {
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "Cannot edit more than " + DataQueryParameterValidator.MaxTagsAllowedInQueries + " tags in single request" });
                return;
            }
        }

        private void ValidateDeleteParameter(List<EntityValidationResponse> errorDetails, TagPostParameter tagPostParameter)
        {
            // Unlike a query, a delete cannot fall back to TagIds or filters. It needs at least
            // one FQN and no more than the cap.
            if (tagPostParameter.Delete.FQN == null || tagPostParameter.Delete.FQN.Count() == 0)
            {
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "FQN list cannot be empty in the post query" });
                return;
            }
            else if (tagPostParameter.Delete.FQN.Count() > DataQueryParameterValidator.MaxTagsAllowedInQueries)
            {
                errorDetails.Add(new EntityValidationResponse { PropertyName = MetadataQueryParameter, ErrorMessage = "FQN list cannot exceed " + DataQueryParameterValidator.MaxTagsAllowedInQueries + " in single request" });
                return;
            }
        }
    }
}
