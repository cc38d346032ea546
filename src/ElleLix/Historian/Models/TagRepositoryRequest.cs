namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Query over the tag documents.
    /// </summary>
    public class TagRepositoryRequest : BaseQueryParameter2
    {
        /// <summary>
        /// Gets or sets the tags asked for by name.
        /// </summary>
        public IEnumerable<string> FullyQualifiedNames { get; set; }

        /// <summary>
        /// Gets or sets whether extended properties come with the tags.
        /// </summary>
        public bool IncludeExtendedProperties { get; set; }

        /// <summary>
        /// Gets or sets the properties to return, comma separated.
        /// </summary>
        public string SelectClause { get; set; }

        /// <summary>
        /// Gets or sets the tags asked for by id.
        /// </summary>
        public IEnumerable<string> TagIds { get; set; }

        /// <summary>
        /// Gets or sets whether earlier versions of the tags come too.
        /// </summary>
        public bool AllVersions { get; set; }

        /// <summary>
        /// Gets or sets the OData filter the where clause was built from.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gets or sets where the page starts: the last FQN of the previous page, or on premise an
        /// offset.
        /// </summary>
        public string SkipToken { get; set; }

        /// <summary>
        /// Gets or sets how many tags to skip; on premise the store skips them.
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// Gets or sets whether all matching tags are asked for, to be counted.
        /// </summary>
        public bool Count { get; set; }

        /// <summary>
        /// Gets or sets the group path whose tags are asked for, on premise.
        /// </summary>
        public string Key { get; set; }
    }
}
