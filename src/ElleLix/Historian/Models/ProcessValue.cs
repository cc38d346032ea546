namespace ElleLix.Historian.Models
{
    using System;

    /// <summary>
    /// One stored sample of a tag.
    /// </summary>
    public class ProcessValue
    {
        public string FullyQualifiedName { get; set; }

        public DateTimeOffset DateTime { get; set; }

        public int OpcQuality { get; set; }

        public double? Value { get; set; }

        public string StringValue { get; set; }
    }
}
