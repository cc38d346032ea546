namespace ElleLix.Historian.Models
{
    using System;

    /// <summary>
    /// Statistics of one state (value) of a tag over one interval; durations in seconds.
    /// </summary>
    public class StateStatistics
    {
        public double? Value { get; set; }

        public string Text { get; set; }

        public double Average { get; set; }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Total { get; set; }

        public double Percent { get; set; }

        public long Count { get; set; }

        public DateTimeOffset LastDateTime { get; set; }
    }
}
