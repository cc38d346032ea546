using System;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    ///  Factory class to redirect all general comment operations to specific comments class.
    /// </summary>
    public static class CommentFactory
    {
        /// <summary>
        /// Process the add/update comment for the specific comment type.
        /// </summary>
        /// <param name="type">Comment Type</param>
        /// <param name="operation">Comment Operation</param>
        /// <param name="commentValue">Specific comment value object</param>
        /// <returns>CommentResponse</returns>
        public static CommentResponse Process(CommentType type, CommentOperation operation, object commentValue)
        {
            // Null is returned for any type other than ProcessValue, so callers must handle a null
            // response.
            CommentResponse response = null;

            if (type == CommentType.ProcessValue)
            {
                // The dynamic cast picks the ProcessValueComment overload from the runtime type of
                // commentValue; with no matching overload the call fails at run time.
                response = ProcessValueComment.Process(operation, (dynamic)commentValue);
            }
            return response;
        }

        /// <summary>
        /// Validate the add/update comment operation for the specific comment type.
        /// </summary>
        /// <param name="type">Comment Type</param>
        /// <param name="operation">Reference to the operation object, it will be updated if any special condition found.</param>
        /// <param name="commentValue">Specific comment value object</param>
        /// <returns>CommentResponse</returns>
        public static CommentResponse Validate(CommentType type, ref CommentOperation operation, object commentValue)
        {
            // Null data is rejected with 412 before dispatch, so type handlers never see a null
            // value.
            if ((dynamic)commentValue == null)
            {
                // As in Process, only ProcessValue is dispatched; any other type returns null.
                return CommentHelper.GetFailureResponse("Comment data cannot be empty", System.Net.HttpStatusCode.PreconditionFailed);
            }

            CommentResponse response = null;

            if (type == CommentType.ProcessValue)
            {
                response = ProcessValueComment.Validate(ref operation, (dynamic)commentValue);
            }
            return response;
        }

        /// <summary>
        /// Validates the query parameter for the specific comments type.
        /// </summary>
        /// <param name="type">Type of the Comment</param>
        /// <param name="queryParameter">Comment Query parameter object</param>
        /// <returns>CommentResponse</returns>
        public static CommentResponse ValidateQuery(CommentType type, dynamic queryParameter)
        {
            // Shared paging and shared-mode checks run first and stop on failure, so type-specific
            // checks see a normalized Top and SharedMode.
            CommentResponse commentResponse = BaseComment.ValidateQuery(queryParameter);
            if (commentResponse.OperationStatus != CommentStatus.Success)
            {
                return commentResponse;
            }
            if (type == CommentType.ProcessValue)
            {
                commentResponse = ProcessValueComment.ValidateQuery(queryParameter);
            }
            return commentResponse;
        }
    }
}
