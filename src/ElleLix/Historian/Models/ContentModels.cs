namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Newtonsoft.Json;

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
    /// A stored content item (a layout or chart), addressed by its URL.
    /// </summary>
    public class Content
    {
        public string Id { get; set; }

        public string URL { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Models.ContentType"/> value; null is taken as Layout.
        /// </summary>
        public int? ContentType { get; set; }

        /// <summary>
        /// Gets or sets the owner's user id.
        /// </summary>
        public string UserID { get; set; }

        public string CreatedUserFirstName { get; set; }

        public string CreatedUserLastName { get; set; }

        public DateTimeOffset CreatedDateTime { get; set; }

        public DateTimeOffset LastModifiedDateTime { get; set; }

        public DateTimeOffset? LastAccessedDateTime { get; set; }

        /// <summary>
        /// Gets or sets when the item was shared; null while it is not.
        /// </summary>
        public DateTimeOffset? SharedDateTime { get; set; }

        /// <summary>
        /// Gets or sets the sharing mode; 0 is unset, 74 and 98 share the item.
        /// </summary>
        public int SharedMode { get; set; }

        public string Location { get; set; }

        public string ChartType { get; set; }

        public string ProductName { get; set; }

        public IEnumerable<string> Keywords { get; set; }

        /// <summary>
        /// Gets or sets the layout, one JSON object text per part.
        /// </summary>
        public List<string> LayoutInfo { get; set; }

        /// <summary>
        /// Gets or sets the properties returned as open properties, such as LayoutInfo.
        /// </summary>
        public Dictionary<string, object> DynamicProperties { get; set; }

        /// <summary>
        /// Gets or sets whether the item at URL is copied to a new URL.
        /// </summary>
        public bool Duplicate { get; set; }

        /// <summary>
        /// Gets or sets whether the owner's item of the same name is replaced.
        /// </summary>
        public bool Overwrite { get; set; }

        /// <summary>
        /// Gets or sets whether the item at URL is updated; set by the service.
        /// </summary>
        [JsonIgnore]
        public bool Update { get; set; }

        /// <summary>
        /// Gets or sets whether an API key writes for UserID; set by the service from the caller.
        /// </summary>
        [JsonIgnore]
        public bool IsApiKey { get; set; }

        /// <summary>
        /// Gets or sets whether an administrator writes; set by the service from the caller.
        /// </summary>
        [JsonIgnore]
        public bool IsAdminUser { get; set; }
    }

    /// <summary>
    /// The items a content delete names.
    /// </summary>
    public class ContentDeleteParameter
    {
        public IEnumerable<string> URL { get; set; }
    }

    /// <summary>
    /// Outcome of a content write, with the items it stored.
    /// </summary>
    public class ContentResponse
    {
        public ContentStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public List<ContentResult> FailedResults { get; set; }

        public List<Content> Contents { get; set; }
    }

    /// <summary>
    /// One failed item of a content write.
    /// </summary>
    public class ContentResult
    {
        public string Key { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }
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
        public static ContentResponse SuccessResponse => new ContentResponse { OperationStatus = ContentStatus.Success, StatusCode = HttpStatusCode.OK };

        public static ContentQueryResponse SuccessQueryResponse => new ContentQueryResponse { OperationStatus = ContentStatus.Success, StatusCode = HttpStatusCode.OK };

        public static ContentResponse GetFailureResponse(string message, HttpStatusCode statusCode)
        {
            return new ContentResponse { OperationStatus = ContentStatus.Failure, StatusCode = statusCode, ErrorMessage = message };
        }

        /// <summary>
        /// Gives the status the failures share, or 207 when they differ.
        /// </summary>
        public static HttpStatusCode GetResponseStatus(List<ContentResult> failedResults)
        {
            var codes = failedResults.Select(f => f.StatusCode).Distinct().ToList();
            return codes.Count == 1 ? codes[0] : (HttpStatusCode)207;
        }

        /// <summary>
        /// Gives a new id of 22 URL-safe characters.
        /// </summary>
        public static string GenerateShortGuid()
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
        }

        public static ContentQueryResponse GetFailureQueryResponse(string message, HttpStatusCode statusCode)
        {
            return new ContentQueryResponse { OperationStatus = ContentStatus.Failure, StatusCode = statusCode, ErrorMessage = message };
        }
    }
}
