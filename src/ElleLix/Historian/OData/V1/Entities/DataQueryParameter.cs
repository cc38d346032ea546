namespace ElleLix.Historian.OData.V1.Entities
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Body of a posted process value or summary query.
    /// </summary>
    public class DataQueryParameter : BaseDataQueryParameter
    {
        /// <summary>
        /// Gets or sets the tags to query.
        /// </summary>
        public IEnumerable<string> FQN { get; set; }

        /// <summary>
        /// Gets or sets an OData filter over tag properties that picks the tags.
        /// </summary>
        public string TagFilter { get; set; }

        public DateTimeOffset? StartDateTime { get; set; }

        public DateTimeOffset? EndDateTime { get; set; }

        /// <summary>
        /// Gets or sets the retrieval mode; process values default to BestFit, summaries to Cyclic.
        /// </summary>
        public string RetrievalMode { get; set; }

        /// <summary>
        /// Gets or sets the resolution in milliseconds.
        /// </summary>
        public double? Resolution { get; set; }

        /// <summary>
        /// Gets or sets the summary interval: Daily, Hourly or Minutely.
        /// </summary>
        public string PredefinedSummary { get; set; }

        /// <summary>
        /// Gets or sets the time zone summary intervals are aligned in.
        /// </summary>
        public string TimeZone { get; set; }

        public int? Top { get; set; }

        public int? Skip { get; set; }
    }
}
