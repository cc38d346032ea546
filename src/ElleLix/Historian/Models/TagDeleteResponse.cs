namespace ElleLix.Historian.Models
{
    using System.Net;

    /// <summary>
    /// Outcome of deleting tags: the status and text to answer with.
    /// </summary>
    public class TagDeleteResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string Content { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
