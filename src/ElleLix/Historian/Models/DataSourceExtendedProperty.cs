namespace ElleLix.Historian.Models
{
    /// <summary>
    /// One extended property of a data source, or one that the source gives its tags.
    /// </summary>
    public class DataSourceExtendedProperty
    {
        public string PropertyName { get; set; }

        public string PropertyValue { get; set; }

        public string Type { get; set; }

        public string Operation { get; set; }
    }
}
