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
    }
}
