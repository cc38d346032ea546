/*
 * Plain settable values with no checks of their own: First, Last, Minimum and Maximum each come
 * with the time they were seen, and a value filled without its time leaves that DateTimeOffset at
 * its default. AnalogSummary inherits these members, and Summary holds one as Analog.
 */
namespace ElleLix.Historian.Models
{
    using System;

    /// <summary>
    /// Statistics of an analog tag over one interval.
    /// </summary>
    public class AnalogStatistics
    {
        public double First { get; set; }

        public DateTimeOffset FirstDateTime { get; set; }

        public double Last { get; set; }

        public DateTimeOffset LastDateTime { get; set; }

        public double Minimum { get; set; }

        public DateTimeOffset MinDateTime { get; set; }

        public double Maximum { get; set; }

        public DateTimeOffset MaxDateTime { get; set; }

        public double Average { get; set; }

        public double StdDev { get; set; }

        public double Integral { get; set; }

        public long Count { get; set; }
    }
}
