namespace ElleLix.Historian.Models
{
    /// <summary>
    /// Common part of the queries that the tag where-clause builder fills.
    /// </summary>
    public class BaseQueryParameter2
    {
        /// <summary>
        /// Gets or sets the where clause over the tag documents.
        /// </summary>
        public string WhereClause { get; set; }

        /// <summary>
        /// Gets or sets the most rows to return.
        /// </summary>
        public int Top { get; set; }
    }
}
