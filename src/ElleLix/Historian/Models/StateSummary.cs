namespace ElleLix.Historian.Models
{
    using System;

    /// <summary>
    /// Statistics of one state of a tag over one interval: the plain ones count the stays cut at
    /// the interval's edges, the Contained ones only the stays wholly inside it.
    /// </summary>
    public class StateSummary : StateStatistics
    {
        public string FQN { get; set; }

        public DateTimeOffset StartDateTime { get; set; }

        public DateTimeOffset EndDateTime { get; set; }

        public int OpcQuality { get; set; }

        public double AverageContained { get; set; }

        public double MinimumContained { get; set; }

        public double MaximumContained { get; set; }

        public double TotalContained { get; set; }

        public double PercentContained { get; set; }

        public long CountContained { get; set; }
    }
}
