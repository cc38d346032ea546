namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Builds comment responses. Each Success* read gives a new object, since callers fill it.
    /// </summary>
    public static class CommentHelper
    {
        public static CommentResponse SuccessResponse => new CommentResponse { OperationStatus = CommentStatus.Success, StatusCode = HttpStatusCode.OK };

        public static CommentQueryResponse SuccessQueryResponse => new CommentQueryResponse { OperationStatus = CommentStatus.Success, StatusCode = HttpStatusCode.OK };

        public static CommentResponse GetFailureResponse(string message, HttpStatusCode statusCode)
        {
            return new CommentResponse { OperationStatus = CommentStatus.Failure, StatusCode = statusCode, ErrorMessage = message };
        }

        public static CommentQueryResponse GetFailureQueryResponse(string message, HttpStatusCode statusCode)
        {
            return new CommentQueryResponse { OperationStatus = CommentStatus.Failure, StatusCode = statusCode, ErrorMessage = message };
        }

        /// <summary>
        /// Fails with 400 when the property is missing or null, and with notEmpty also when it
        /// is blank.
        /// </summary>
        public static CommentResponse ValidateProperties(string name, Dictionary<string, object> values, bool notEmpty = false)
        {
            if (values == null || !values.TryGetValue(name, out var value) || value == null)
            {
                return GetFailureResponse(string.Format("Property: '{0}' is missing", name), HttpStatusCode.BadRequest);
            }

            if (notEmpty && string.IsNullOrWhiteSpace(value.ToString()))
            {
                return GetFailureResponse(string.Format("Property: '{0}' is empty", name), HttpStatusCode.BadRequest);
            }

            return SuccessResponse;
        }
    }
}
