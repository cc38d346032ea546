// Stand-in for the historian's time-series store: summaries computed from the stored samples.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using ElleLix.Historian.Models;

    /// <summary>
    /// Summarizes a tag's samples over an interval. A sample's value holds until the next sample.
    /// Analog statistics come from the numeric values: first, last, minimum and maximum of the
    /// samples inside, and the time-weighted average, standard deviation and integral (value
    /// times time, in units of the interval's length), the value before the interval holding from
    /// its start. State statistics are per distinct value (number or text), in seconds: Split
    /// cuts the states at the interval's edges; Contained counts only states that begin and end
    /// inside it. OpcQuality is the worst quality inside, PercentGood the share of good (192 and
    /// up) samples.
    /// </summary>
    public static class SampleSummaries
    {
        /// <summary>
        /// Gives the summary of the samples, ordered by time, over [start, end).
        /// </summary>
        public static Summary Summarize(string fullyQualifiedName, IList<ProcessValue> samples, DateTimeOffset start, DateTimeOffset end, SummaryOption option)
        {
            var inside = samples.Where(s => s.DateTime >= start && s.DateTime < end).ToList();
            var runs = Runs(samples);
            return new Summary
            {
                FullyQualifiedName = fullyQualifiedName,
                StartDateTime = start,
                EndDateTime = end,
                OpcQuality = inside.Count == 0 ? 0 : inside.Min(s => s.OpcQuality),
                PercentGood = inside.Count == 0 ? (double?)null : 100.0 * inside.Count(s => s.OpcQuality >= 192) / inside.Count,
                Analog = Analog(samples, inside, start, end),
                Split = option == SummaryOption.Contained ? null : States(runs, start, end, true),
                Contained = option == SummaryOption.Split ? null : States(runs, start, end, false)
            };
        }

        private static AnalogStatistics Analog(IList<ProcessValue> samples, List<ProcessValue> inside, DateTimeOffset start, DateTimeOffset end)
        {
            var numbers = inside.Where(s => s.Value.HasValue).ToList();
            if (numbers.Count == 0)
            {
                return null;
            }

            var before = samples.LastOrDefault(s => s.DateTime < start && s.Value.HasValue);
            var points = (before == null ? numbers : new[] { new ProcessValue { DateTime = start, Value = before.Value } }.Concat(numbers)).ToList();
            var weights = points.Select((p, i) => ((i + 1 < points.Count ? points[i + 1].DateTime : end) - p.DateTime).TotalSeconds).ToList();
            var integral = points.Select((p, i) => p.Value.Value * weights[i]).Sum();
            var seconds = weights.Sum();
            var average = seconds > 0 ? integral / seconds : numbers.Average(p => p.Value.Value);
            var variance = seconds > 0 ? points.Select((p, i) => weights[i] * Math.Pow(p.Value.Value - average, 2)).Sum() / seconds : 0;
            var minimum = numbers.OrderBy(p => p.Value).First();
            var maximum = numbers.OrderByDescending(p => p.Value).First();
            return new AnalogStatistics
            {
                First = numbers[0].Value.Value,
                FirstDateTime = numbers[0].DateTime,
                Last = numbers[numbers.Count - 1].Value.Value,
                LastDateTime = numbers[numbers.Count - 1].DateTime,
                Minimum = minimum.Value.Value,
                MinDateTime = minimum.DateTime,
                Maximum = maximum.Value.Value,
                MaxDateTime = maximum.DateTime,
                Average = average,
                StdDev = Math.Sqrt(variance),
                Integral = integral / (end - start).TotalSeconds,
                Count = numbers.Count
            };
        }

        /// <summary>
        /// Gives the runs of equal values: the first sample of each, and when the next began (null
        /// for the last run, whose end is not known).
        /// </summary>
        private static List<Tuple<ProcessValue, DateTimeOffset?>> Runs(IList<ProcessValue> samples)
        {
            var starts = samples.Where((s, i) => i == 0 || Key(samples[i - 1]) != Key(s)).ToList();
            return starts.Select((s, i) => Tuple.Create(s, i + 1 < starts.Count ? starts[i + 1].DateTime : (DateTimeOffset?)null)).ToList();
        }

        private static List<StateStatistics> States(List<Tuple<ProcessValue, DateTimeOffset?>> runs, DateTimeOffset start, DateTimeOffset end, bool split)
        {
            var length = (end - start).TotalSeconds;
            return runs
                .Where(r => split ? r.Item1.DateTime < end && (r.Item2 ?? end) > start : r.Item1.DateTime >= start && r.Item2.HasValue && r.Item2.Value <= end)
                .Select(r => new
                {
                    Sample = r.Item1,
                    From = r.Item1.DateTime > start ? r.Item1.DateTime : start,
                    Seconds = ((r.Item2 ?? end) < end ? r.Item2 ?? end : end).Subtract(r.Item1.DateTime > start ? r.Item1.DateTime : start).TotalSeconds
                })
                .GroupBy(r => Key(r.Sample))
                .Select(g => new StateStatistics
                {
                    Value = g.First().Sample.Value,
                    Text = g.First().Sample.Value.HasValue ? null : g.First().Sample.StringValue,
                    Total = g.Sum(r => r.Seconds),
                    Minimum = g.Min(r => r.Seconds),
                    Maximum = g.Max(r => r.Seconds),
                    Average = g.Average(r => r.Seconds),
                    Percent = length > 0 ? 100 * g.Sum(r => r.Seconds) / length : 0,
                    Count = g.Count(),
                    LastDateTime = g.Last().From
                })
                .ToList();
        }

        private static string Key(ProcessValue sample)
        {
            return sample.Value.HasValue ? sample.Value.Value.ToString("R", CultureInfo.InvariantCulture) : "'" + sample.StringValue;
        }
    }
}
