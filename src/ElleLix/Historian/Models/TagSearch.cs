namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// One document that a search found.
    /// </summary>
    public class TagSearch
    {
        public string FQN { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Gets or sets how well the document matches; higher is better.
        /// </summary>
        public double SearchRanking { get; set; }

        /// <summary>
        /// Gets or sets the document's other fields, with its kind under "Type".
        /// </summary>
        public Dictionary<string, object> ExtendedProperties { get; set; }
    }
}
