namespace ElleLix.Historian.Models
{
    /// <summary>
    /// One extended property of a tag.
    /// </summary>
    public class TagExtendedProperty
    {
        public string FullyQualifiedName { get; set; }

        public string PropertyName { get; set; }

        public string Text { get; set; }

        public double? Value { get; set; }

        public string Type { get; set; }

        public bool? Searchable { get; set; }

        public bool? SubstringSearchable { get; set; }

        public bool? Facetable { get; set; }

        /// <summary>
        /// Gets or sets whether callers may not change the property.
        /// </summary>
        public bool ReadOnly { get; set; }
    }
}
