namespace ElleLix.Historian.OData
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ElleLix.Historian.Models;
    using TimeZoneConverter;

    /// <summary>
    /// Daylight saving in a time zone: finds its changes and cuts summary windows at them.
    /// </summary>
    public class TimeZoneHelper
    {
        private readonly TimeZoneInfo zone;

        /// <summary>
        /// Takes the zone by its Windows or IANA name.
        /// </summary>
        public TimeZoneHelper(string windowsTzName)
        {
            this.zone = TZConvert.GetTimeZoneInfo(windowsTzName);
        }

        /// <summary>
        /// Gives the Windows name of a zone named in Windows or IANA form.
        /// </summary>
        public static string GetTimeZoneName(string timeZone)
        {
            return TZConvert.TryIanaToWindows(timeZone, out var windowsName) ? windowsName : timeZone;
        }

        /// <summary>
        /// Tells whether the zone observes daylight saving.
        /// </summary>
        public static bool IsDSTTimeZone(string timeZone)
        {
            return TZConvert.GetTimeZoneInfo(timeZone).SupportsDaylightSavingTime;
        }

        /// <summary>
        /// Tells whether the zone's offset changes between the two UTC times.
        /// </summary>
        public bool IsDstTransition(DateTime startTime, DateTime endTime)
        {
            return this.Transitions(AsUtc(startTime), AsUtc(endTime)).Any();
        }

        /// <summary>
        /// Cuts the query's window where the offset changes, as (start, end, resolution in
        /// milliseconds) in UTC. A resolution of whole days steps over local days, so the days
        /// around a change get their own range whose resolution is their real length (23 or 25
        /// hours); other resolutions keep theirs, with the window cut at each change.
        /// </summary>
        public IEnumerable<Tuple<DateTime, DateTime, double>> ConvertToRanges(SummaryQueryParameter query)
        {
            var start = query.StartTime.Value.UtcDateTime;
            var end = query.EndTime.Value.UtcDateTime;
            var resolution = TimeSpan.FromMilliseconds(query.Resolution);
            var byDays = resolution.Ticks > 0 && resolution.Ticks % TimeSpan.TicksPerDay == 0;
            var cuts = byDays ? null : this.Transitions(start, end).ToList();
            var ranges = new List<Tuple<DateTime, DateTime, double>>();
            for (var from = start; from < end;)
            {
                var to = byDays ? this.AddLocalDays(from, resolution.Days) : cuts.Where(c => c > from).DefaultIfEmpty(end).First();
                to = to > end ? end : to;
                var length = byDays ? (to - from).TotalMilliseconds : query.Resolution;
                var last = ranges.LastOrDefault();
                if (byDays && last != null && last.Item2 == from && last.Item3 == length)
                {
                    ranges[ranges.Count - 1] = Tuple.Create(last.Item1, to, length);
                }
                else
                {
                    ranges.Add(Tuple.Create(from, to, length));
                }

                from = to;
            }

            return ranges;
        }

        private static DateTime AsUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        private DateTime AddLocalDays(DateTime utc, int days)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(utc, this.zone).AddDays(days);
            while (this.zone.IsInvalidTime(local))
            {
                local = local.AddMinutes(30);
            }

            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), this.zone);
        }

        /// <summary>
        /// Gives the UTC instants after start, up to end, where the zone's offset changes.
        /// </summary>
        private IEnumerable<DateTime> Transitions(DateTime start, DateTime end)
        {
            for (var from = start; from < end;)
            {
                var to = from.AddDays(1) < end ? from.AddDays(1) : end;
                if (this.zone.GetUtcOffset(to) != this.zone.GetUtcOffset(from))
                {
                    var offset = this.zone.GetUtcOffset(from);
                    var low = from;
                    while (to.Ticks - low.Ticks > 1)
                    {
                        var middle = low.AddTicks((to.Ticks - low.Ticks) / 2);
                        if (this.zone.GetUtcOffset(middle) == offset)
                        {
                            low = middle;
                        }
                        else
                        {
                            to = middle;
                        }
                    }

                    yield return to;
                }

                from = to;
            }
        }
    }
}
