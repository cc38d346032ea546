namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Kinds of content; a missing kind is taken as Layout.
    /// </summary>
    public enum ContentType
    {
        Layout = 1,
        Chart = 2
    }

    /// <summary>
    /// Outcome of a content operation.
    /// </summary>
    public enum ContentStatus
    {
        Success,
        PartialSuccess,
        Failure
    }

    /// <summary>
    /// Query for contents; a next page's skip token is its JSON.
    /// </summary>
    public class ContentQueryParameter
    {
        public IEnumerable<int> ContentType { get; set; }

        public IEnumerable<string> URL { get; set; }

        public IEnumerable<string> Name { get; set; }

        public IEnumerable<string> Keywords { get; set; }

        public int Top { get; set; }

        public int Skip { get; set; }

        public bool IncludeLayoutData { get; set; }

        public bool UpdateLookup { get; set; }

        public bool LookupLastAccessedContents { get; set; }

        public bool IsEmbedChart { get; set; }
    }

    /// <summary>
    /// Outcome of building a content query.
    /// </summary>
    public class ContentQueryResponse
    {
        public ContentStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public ContentQueryParameter QueryParameter { get; set; }
    }

    /// <summary>
    /// Builds content responses. Each Success* read gives a new object, since callers fill it.
    /// </summary>
    public static class ContentHelper
    {
        public static ContentQueryResponse SuccessQueryResponse => new ContentQueryResponse { OperationStatus = ContentStatus.Success, StatusCode = HttpStatusCode.OK };

        public static ContentQueryResponse GetFailureQueryResponse(string message, HttpStatusCode statusCode)
        {
            return new ContentQueryResponse { OperationStatus = ContentStatus.Failure, StatusCode = statusCode, ErrorMessage = message };
        }
    }
}
