namespace ElleLix.Historian.Models
{
    using System;
    using System.Net;

    /// <summary>
    /// Outcome of a news operation.
    /// </summary>
    public enum NewsStatus
    {
        Success,
        PartialSuccess,
        Failed
    }

    /// <summary>
    /// Query for news stories in a time window; a next page's skip token is its JSON.
    /// </summary>
    public class NewsQueryParameter
    {
        public DateTimeOffset StartDateTime { get; set; }

        public DateTimeOffset EndDateTime { get; set; }

        public string Location { get; set; }
    }

    /// <summary>
    /// Outcome of building a news query.
    /// </summary>
    public class NewsQueryResponse
    {
        public NewsStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public NewsQueryParameter QueryParameter { get; set; }
    }

    /// <summary>
    /// Builds news responses. Each Success* read gives a new object, since callers fill it.
    /// </summary>
    public static class NewsHelper
    {
        public static NewsQueryResponse SuccessQueryResponse => new NewsQueryResponse { OperationStatus = NewsStatus.Success, StatusCode = HttpStatusCode.OK };

        public static NewsQueryResponse GetFailureQueryResponse(string message, HttpStatusCode statusCode)
        {
            return new NewsQueryResponse { OperationStatus = NewsStatus.Failed, StatusCode = statusCode, ErrorMessage = message };
        }
    }
}
