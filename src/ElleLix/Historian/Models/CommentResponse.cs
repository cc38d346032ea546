namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Outcome of a comment operation, with the comments it gives.
    /// </summary>
    public class CommentResponse
    {
        public CommentStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public List<CommentResult> FailedResults { get; set; }

        public List<Comment> Comments { get; set; } = new List<Comment>();
    }

    /// <summary>
    /// One failed item of a comment operation.
    /// </summary>
    public class CommentResult
    {
        public string Key { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Outcome of building a comment query.
    /// </summary>
    public class CommentQueryResponse
    {
        public CommentStatus OperationStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public CommentQueryParameter QueryParameter { get; set; }
    }
}
