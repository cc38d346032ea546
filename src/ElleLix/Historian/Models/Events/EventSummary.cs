namespace ElleLix.Historian.Models.Events
{
    using System.Collections.Generic;

    /// <summary>
    /// One group of alarm events: how many, and how long they were active and unacknowledged.
    /// </summary>
    public class EventSummary
    {
        /// <summary>
        /// Gets or sets the value the group is formed by.
        /// </summary>
        public string OrderBy { get; set; }

        /// <summary>
        /// Gets or sets the name of the property the events are grouped by.
        /// </summary>
        public string GroupName { get; set; }

        public int NoOfAlarms { get; set; }

        public long TotalMs { get; set; }

        public long TotalUnackMs { get; set; }

        public Dictionary<string, object> ExtendedProperties { get; set; }
    }
}
