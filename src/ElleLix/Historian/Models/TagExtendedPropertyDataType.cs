namespace ElleLix.Historian.Models
{
    /// <summary>
    /// The type of an extended property's value; String, the default, needs no check.
    /// </summary>
    public enum TagExtendedPropertyDataType
    {
        String,
        Boolean,
        DateTimeOffset,
        Double,
        Int16,
        Int32,
        Int64,
        SecurityGroupList
    }
}
