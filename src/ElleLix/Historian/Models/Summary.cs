/*
 * Groups a tag's interval bounds, OPC quality and PercentGood with nested results: Analog holds
 * the analog statistics, while Split and Contained are sequences of StateStatistics. PercentGood
 * is nullable, so it may be absent.
 */
namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One interval's summary of a tag.
    /// </summary>
    public class Summary
    {
        public string FullyQualifiedName { get; set; }

        public DateTimeOffset StartDateTime { get; set; }

        public DateTimeOffset EndDateTime { get; set; }

        public int OpcQuality { get; set; }

        public double? PercentGood { get; set; }

        public AnalogStatistics Analog { get; set; }

        public IEnumerable<StateStatistics> Split { get; set; }

        public IEnumerable<StateStatistics> Contained { get; set; }
    }
}
