namespace ElleLix.Historian.Models.SystemDetectorManagement
{
    using System.Net;

    /// <summary>
    /// Query over the tenant's system detector records.
    /// </summary>
    public class SystemDetectorParameters
    {
        /// <summary>
        /// Gets or sets the condition over the record c, e.g. "(c['Score'] > 0.5) And (c['FQN'] = 'a')";
        /// null for all records.
        /// </summary>
        public string WhereClause { get; set; }
    }

    /// <summary>
    /// Outcome of writing system detector records.
    /// </summary>
    public class SystemDetectorResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
