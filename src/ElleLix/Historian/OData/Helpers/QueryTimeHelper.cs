namespace ElleLix.Historian.OData.Helpers
{
    using System;
    using ElleLix.Historian.Models;

    /// <summary>
    /// Sets the time window of process value and summary queries.
    /// </summary>
    public static class QueryTimeHelper
    {
        /// <summary>
        /// Takes the start when there is none yet or it is earlier, so the widest window wins.
        /// </summary>
        public static void UpdateStartDateTime(HistorianQueryParameter query, DateTimeOffset start)
        {
            if (!query.StartTime.HasValue || start < query.StartTime.Value)
            {
                query.StartTime = start;
            }
        }

        /// <summary>
        /// Takes the end when there is none yet or it is later, so the widest window wins.
        /// </summary>
        public static void UpdateEndDateTime(HistorianQueryParameter query, DateTimeOffset end)
        {
            if (!query.EndTime.HasValue || end > query.EndTime.Value)
            {
                query.EndTime = end;
            }
        }

        /// <summary>
        /// Fills the bounds not given: the end is now, the start one hour before the end (for a
        /// summary with DurationHours, that many hours apart). Both become UTC; a start after the end is
        /// refused.
        /// </summary>
        public static void UpdateQueryDateTime(HistorianQueryParameter query, bool isSummary = false)
        {
            var duration = isSummary && query is SummaryQueryParameter summary ? summary.DurationHours : 0;
            if (!query.EndTime.HasValue)
            {
                query.EndTime = query.StartTime.HasValue && duration > 0 ? query.StartTime.Value.AddHours(duration) : DateTimeOffset.UtcNow;
            }

            if (!query.StartTime.HasValue)
            {
                query.StartTime = query.EndTime.Value.AddHours(-(duration > 0 ? duration : 1));
            }

            query.StartTime = query.StartTime.Value.ToUniversalTime();
            query.EndTime = query.EndTime.Value.ToUniversalTime();
            if (query.StartTime.Value > query.EndTime.Value)
            {
                throw new ArgumentException("StartDateTime is greater than EndDateTime");
            }
        }
    }
}
