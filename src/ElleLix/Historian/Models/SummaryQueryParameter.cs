namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Query for summaries over intervals of Resolution milliseconds.
    /// </summary>
    public class SummaryQueryParameter : HistorianQueryParameter, ICloneable
    {
        /// <summary>
        /// Gets or sets which statistics to compute.
        /// </summary>
        public SummaryOption Option { get; set; }

        /// <summary>
        /// Gets or sets the time zone that intervals are aligned in.
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// Gets or sets the slices.
        /// </summary>
        public IEnumerable<string> SliceBy { get; set; }

        /// <summary>
        /// Gets or sets the groups.
        /// </summary>
        public IEnumerable<string> GroupBy { get; set; }

        /// <summary>
        /// Gets or sets the length of the window in hours when no start is given.
        /// </summary>
        public int DurationHours { get; set; }

        /// <summary>
        /// Gets or sets the query timeout in milliseconds; 0 is the default.
        /// </summary>
        public uint QueryTimeout { get; set; }

        /// <summary>
        /// Gets or sets the summary columns asked for.
        /// </summary>
        public IEnumerable<string> Columns { get; set; }

        /// <summary>
        /// Copies the query, with its own lists, so a copy can be changed alone.
        /// </summary>
        public object Clone()
        {
            var copy = (SummaryQueryParameter)this.MemberwiseClone();
            copy.UserQueryOptions = new Dictionary<string, object>(this.UserQueryOptions);
            copy.FullyQualifiedTagNames = this.FullyQualifiedTagNames == null ? null : new List<string>(this.FullyQualifiedTagNames);
            return copy;
        }
    }
}
