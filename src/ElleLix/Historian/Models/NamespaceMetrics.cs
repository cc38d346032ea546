namespace ElleLix.Historian.Models
{
    /// <summary>
    /// Counts of one tenant's namespace.
    /// </summary>
    public class NamespaceMetrics
    {
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets how many tags the tenant has.
        /// </summary>
        public ulong TagCount { get; set; }

        /// <summary>
        /// Gets or sets how many tag versions are stored, the current ones included.
        /// </summary>
        public ulong TagHistoryCount { get; set; }
    }
}
