namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using ElleLix.Historian.Analytics.Models;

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
    /// A news story; its fields other than the score are open properties.
    /// </summary>
    public class News
    {
        public string Id { get; set; }

        public double Score { get; set; }

        public IDictionary<string, object> Properties { get; set; }
    }

    /// <summary>
    /// Body of a news POST: an upsert ({Type, Values}) or a query.
    /// </summary>
    public class NewsPostParameter
    {
        public object Upsert { get; set; }

        public NewsQueryParameter Query { get; set; }
    }

    /// <summary>
    /// A time zone a user follows news in.
    /// </summary>
    public class NewsTimeZone
    {
        public string Country { get; set; }

        public string City { get; set; }
    }

    /// <summary>
    /// A story a user drilled into.
    /// </summary>
    public class NewsDrill
    {
        public string StoryID { get; set; }
    }

    /// <summary>
    /// Outcome of a news operation, with the stories it gives.
    /// </summary>
    public class NewsResponse
    {
        public NewsStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public List<NewsResult> FailedResults { get; set; }

        public List<News> News { get; set; } = new List<News>();
    }

    /// <summary>
    /// One failed item of a news operation.
    /// </summary>
    public class NewsResult
    {
        public string ErrorMessage { get; set; }

        public HttpStatusCode StatusCode { get; set; }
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
        public static NewsResponse SuccessResponse => new NewsResponse { OperationStatus = NewsStatus.Success, StatusCode = HttpStatusCode.OK };

        public static NewsQueryResponse SuccessQueryResponse => new NewsQueryResponse { OperationStatus = NewsStatus.Success, StatusCode = HttpStatusCode.OK };

        public static NewsResponse GetFailureResponse(string message, HttpStatusCode statusCode)
        {
            return new NewsResponse { OperationStatus = NewsStatus.Failed, StatusCode = statusCode, ErrorMessage = message };
        }

        /// <summary>
        /// Gives the status the failures share, or 207 when they differ.
        /// </summary>
        public static HttpStatusCode GetResponseStatus(List<NewsResult> failedResults)
        {
            var codes = failedResults.Select(f => f.StatusCode).Distinct().ToList();
            return codes.Count == 1 ? codes[0] : (HttpStatusCode)207;
        }

        /// <summary>
        /// Adds the chart of a comment story: its points as "data".
        /// </summary>
        public static void BuildV1StoryComment(News news, List<AnalyticsDataPoint> points)
        {
            news.Properties["data"] = points.ToList();
        }

        public static NewsQueryResponse GetFailureQueryResponse(string message, HttpStatusCode statusCode)
        {
            return new NewsQueryResponse { OperationStatus = NewsStatus.Failed, StatusCode = statusCode, ErrorMessage = message };
        }
    }
}
