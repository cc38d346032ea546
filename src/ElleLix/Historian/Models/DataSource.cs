namespace ElleLix.Historian.Models
{
    /// <summary>
    /// A source that sends a tenant's data.
    /// </summary>
    public class DataSource
    {
        public string DataSourceName { get; set; }

        /// <summary>
        /// Gets or sets whether the source is deleted; it stays listed as such.
        /// </summary>
        public bool Deleted { get; set; }
    }
}
