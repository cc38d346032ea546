/*
 * Puts the tag's FQN, interval bounds and quality directly beside the inherited statistics, where
 * Summary nests them under Analog instead; DynamicProperties stays null until something sets it.
 */
namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Analog statistics of one tag over one interval.
    /// </summary>
    public class AnalogSummary : AnalogStatistics
    {
        public string FQN { get; set; }

        public DateTimeOffset StartDateTime { get; set; }

        public DateTimeOffset EndDateTime { get; set; }

        public int OpcQuality { get; set; }

        public double? PercentGood { get; set; }

        public Dictionary<string, object> DynamicProperties { get; set; }
    }
}
