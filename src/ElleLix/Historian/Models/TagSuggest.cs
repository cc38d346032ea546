namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// One value of a field that the documents matching a suggest query hold.
    /// </summary>
    public class TagSuggest
    {
        public string FieldName { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Gets or sets how many matching documents hold the value.
        /// </summary>
        public long Count { get; set; }

        public double SearchRanking { get; set; }

        /// <summary>
        /// Gets or sets more about the value; "Type" names the kind of the documents.
        /// </summary>
        public Dictionary<string, object> ExtendedProperties { get; set; }
    }
}
