namespace ElleLix.Historian.Tasks.DataSource
{
    using System.Net;

    /// <summary>
    /// The outcome of deleting a data source, with the status code to answer.
    /// </summary>
    public class DeleteDataSourceResult
    {
        public DeleteDataSourceStatus Status { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string Message { get; set; }
    }

    public enum DeleteDataSourceStatus
    {
        Success,
        Failure
    }
}
