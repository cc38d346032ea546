namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Outcome of an operation on tag extended properties.
    /// </summary>
    public class TagExtendedPropertyResponse
    {
        public TagExtendedPropertyStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the failed items, keyed by FQN.
        /// </summary>
        public List<TagExtendedPropertyResult> FailedResults { get; set; }
    }

    /// <summary>
    /// One failed item of an operation on tag extended properties.
    /// </summary>
    public class TagExtendedPropertyResult
    {
        public string Key { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Whether all, some or none of the items of an operation succeeded.
    /// </summary>
    public enum TagExtendedPropertyStatus
    {
        Success,
        PartialFailure,
        Failure
    }
}
