namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    /// Entity class for TenantMetrics.
    /// </summary>
    public class TenantMetrics
    {
        /// <summary>
        /// Gets or sets the tenant ID.
        /// </summary>
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Tag count.
        /// </summary>
        public ulong TagCount
        {
            // Both counts are unsigned 64-bit values, so they cannot go negative. A tenant with no
            // tags reports 0.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Tag history count.
        /// </summary>
        public ulong TagHistoryCount
        {
            get;
            set;
        }
    }
}
