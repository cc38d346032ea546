namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Query for process values: tags, time window and retrieval options.
    /// </summary>
    public class HistorianQueryParameter : BaseQueryParameter2
    {
        /// <summary>
        /// Gets or sets the retrieval mode, for example BestFit, Cyclic or Full.
        /// </summary>
        public string RetrievalMode { get; set; }

        /// <summary>
        /// Gets or sets the resolution in milliseconds; 0 leaves it to the retrieval mode.
        /// </summary>
        public double Resolution { get; set; }

        /// <summary>
        /// Gets or sets the quality rule.
        /// </summary>
        public string QualityRule { get; set; }

        /// <summary>
        /// Gets or sets the data version, Latest or Original.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the tags to query.
        /// </summary>
        public IEnumerable<string> FullyQualifiedTagNames { get; set; }

        /// <summary>
        /// Gets or sets an OData filter over tag properties that picks the tags.
        /// </summary>
        public string TagFilter { get; set; }

        /// <summary>
        /// Gets or sets the start of the window.
        /// </summary>
        public DateTimeOffset? StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end of the window.
        /// </summary>
        public DateTimeOffset? EndTime { get; set; }

        /// <summary>
        /// Gets or sets how many rows to skip.
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// Gets the options the user gave, which the next page repeats.
        /// </summary>
        public IDictionary<string, object> UserQueryOptions { get; set; } = new Dictionary<string, object>();
    }
}
