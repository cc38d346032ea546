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
    }
}
