/*
 * Validates and builds comments of type "ProcessValue" from a dynamic key-value payload. Validate
 * runs first and may change the operation through its ref argument. Process then hands the payload
 * to CreateOrUpdateComment and treats Upsert as an update. Creating a comment needs FQN and
 * DateTime, which are stored as dynamic properties, and ValidateQuery checks the FQN list of a
 * comment query.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.ModelValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public static class ProcessValueComment
    {
        public static CommentResponse Process(CommentOperation operation, dynamic commentValue)
        {
            // This relies on Validate having passed for the same payload and operation. Any
            // operation other than Upsert is built as a new comment.
            return CreateOrUpdateComment(commentValue, operation == CommentOperation.Upsert);
        }

        /// <summary>
        /// Returns null when commentValue is null. Otherwise it returns the first failing check or
        /// the last success response.
        /// </summary>
        public static CommentResponse Validate(ref CommentOperation operation, dynamic commentValue)
        {
            CommentResponse response = null;

            try
            {
                if (commentValue != null)
                {
                    // The copy ignores key case, so input holding both "fqn" and "FQN" makes the
                    // constructor throw ArgumentException, which becomes a BadRequest response
                    // below.
                    Dictionary<string, object> keyPairs = new Dictionary<string, object>(commentValue.ToObject<IDictionary<string, object>>(), StringComparer.OrdinalIgnoreCase);
                    response = BaseComment.ValidateFixedCommentProperties(keyPairs, ref operation);

                    if (response.OperationStatus != CommentStatus.Success)
                    {
                        return response;
                    }

                    // Updates stop after the fixed properties, because FQN and DateTime are
                    // required only when creating.
                    if (operation == CommentOperation.Upsert)
                    {
                        return response;
                    }

                    response = CommentHelper.ValidateProperties("FQN", keyPairs);
                    if (response.OperationStatus != CommentStatus.Success)
                    {
                        return response;
                    }

                    response = CommentHelper.ValidateProperties("DateTime", keyPairs);
                    if (response.OperationStatus != CommentStatus.Success)
                    {
                        return response;
                    }

                    // This only checks that the text parses. The parsed value is discarded, and
                    // CreateOrUpdateComment converts the original value itself.
                    if (!DateTimeOffset.TryParse(keyPairs["DateTime"].ToString(), out DateTimeOffset timestamp))
                    {
                        response = CommentHelper.GetFailureResponse(string.Format("Property: '{0}' has invalid time format: {1}", "DateTime", keyPairs["DateTime"].ToString()), HttpStatusCode.BadRequest);
                        return response;
                    }
                }
            }
            catch (ArgumentException exception)
            {
                response = CommentHelper.GetFailureResponse(exception.Message, HttpStatusCode.BadRequest);
            }

            return response;
        }

        public static CommentResponse CreateOrUpdateComment(dynamic commentValue, bool isUpdate)
        {
            if (commentValue == null)
            {
                return CommentHelper.GetFailureResponse("Comment value is missing", HttpStatusCode.BadRequest);
            }

            var dynamicProperties = new Dictionary<string, object>();

            Dictionary<string, object> keyPairs = new Dictionary<string, object>(commentValue.ToObject<IDictionary<string, object>>(), StringComparer.CurrentCultureIgnoreCase);

            var comment = BaseComment.SetFixedCommentProperties(keyPairs, isUpdate);

            // The payload must already have passed Validate. When creating, a missing FQN or
            // DateTime key throws KeyNotFoundException here instead of giving a failure response.
            if (!isUpdate)
            {
                dynamicProperties.Add("FQN", keyPairs["FQN"].ToString());

                // Convert.ToDateTime gives a DateTime that is turned into a DateTimeOffset. A
                // value without an offset is taken as local time, so ToUniversalTime shifts it by
                // the server's local offset before storing.
                DateTimeOffset dateTimeOffset = Convert.ToDateTime(keyPairs["DateTime"]);
                dynamicProperties.Add("DateTime", dateTimeOffset.ToUniversalTime());
            }

            // On update this dictionary stays empty, so updated comments carry no FQN or DateTime.
            comment.DynamicProperties = dynamicProperties;
            comment.Type = "ProcessValue";
            comment.Update = isUpdate;

            CommentResponse response = CommentHelper.SuccessResponse;
            response.Comments.Add(comment);
            return response;
        }

        /// <summary>
        /// Checks in order that FQN is present and non-empty, that no entry is null or empty, and
        /// that the count does not exceed MaxTagsAllowedInQueries. The first failure is returned as
        /// BadRequest.
        /// </summary>
        public static CommentResponse ValidateQuery(CommentQueryParameter query)
        {
            if (query.FQN is null || !query.FQN.Any())
            {
                return CommentHelper.GetFailureResponse("ProcessValue comment query should have valid FQN", HttpStatusCode.BadRequest);
            }

            if (query.FQN.Count(val => string.IsNullOrEmpty(val)) > 0)
            {
                return CommentHelper.GetFailureResponse("ProcessValue comment query should have valid FQN", HttpStatusCode.BadRequest);
            }

            if (query.FQN.Count() > DataQueryParameterValidator.MaxTagsAllowedInQueries)
            {
                return CommentHelper.GetFailureResponse($"ProcessValue comment query exceeded maximum FQN count: {DataQueryParameterValidator.MaxTagsAllowedInQueries}", HttpStatusCode.BadRequest);
            }

            return CommentHelper.SuccessResponse;
        }
    }
}
