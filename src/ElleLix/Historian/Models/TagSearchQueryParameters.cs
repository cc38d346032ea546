namespace ElleLix.Historian.Models
{
    /// <summary>
    /// Query for a search of the documents.
    /// </summary>
    public class TagSearchQueryParameters
    {
        /// <summary>
        /// Gets or sets the text searched for, the q option.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the kind of search, which picks the fields searched: TAG, TAGFQN, TAGDEV,
        /// DDESTRING, EVENTMSG, EVENTTIME, EVENTTYPE, TAGDESC or TAGEUDESC.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the field that a found document must hold KeyValue in, if any.
        /// </summary>
        public string KeyFieldName { get; set; }

        public string KeyValue { get; set; }

        public int Top { get; set; }

        public string SkipToken { get; set; }
    }
}
