namespace ElleLix.Historian.Analytics.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A point of a story's chart.
    /// </summary>
    public class AnalyticsDataPoint
    {
        /// <summary>
        /// Gets or sets "good", or "bad" for the point a story is about.
        /// </summary>
        public string State { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public double? Value { get; set; }

        /// <summary>
        /// Marks the point nearest to the time as "bad".
        /// </summary>
        public static void ChangeStateForCloser(List<AnalyticsDataPoint> points, DateTime time)
        {
            var nearest = points.OrderBy(p => Math.Abs((p.Timestamp.UtcDateTime - time.ToUniversalTime()).Ticks)).FirstOrDefault();
            if (nearest != null)
            {
                nearest.State = "bad";
            }
        }
    }

    /// <summary>
    /// The chart data of a story.
    /// </summary>
    public class AnalyticsApiNewsRequest
    {
        public List<AnalyticsDataPoint> Data { get; set; } = new List<AnalyticsDataPoint>();
    }

    /// <summary>
    /// Formats the times of stories.
    /// </summary>
    public static class NewsDateTimeExtension
    {
        /// <summary>
        /// Gives the time in UTC as ISO 8601 with milliseconds, e.g. 2026-03-01T10:00:00.000Z.
        /// </summary>
        public static string ToNewsFormat(this DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
