namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Query for tag suggestions.
    /// </summary>
    public class TagSuggestQueryParameters
    {
        /// <summary>
        /// Gets or sets the text searched for, the q option.
        /// </summary>
        public string Query { get; set; }

        public IEnumerable<string> SearchFields { get; set; }

        public int Top { get; set; }

        public string SkipToken { get; set; }

        public bool IncludeSearchSummary { get; set; }
    }
}
