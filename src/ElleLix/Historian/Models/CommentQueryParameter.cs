namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Query for comments; a next page's skip token is its JSON.
    /// </summary>
    public class CommentQueryParameter
    {
        public string Type { get; set; }

        public IEnumerable<string> FQN { get; set; }

        public DateTimeOffset? StartDateTime { get; set; }

        public DateTimeOffset? EndDateTime { get; set; }

        public string SharedMode { get; set; }

        public IEnumerable<string> Select { get; set; }

        public int Top { get; set; }

        public int Skip { get; set; }
    }
}
