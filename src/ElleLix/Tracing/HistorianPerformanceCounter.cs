namespace ElleLix.Tracing
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// Counts requests and adds up their times, per counter name.
    /// </summary>
    public static class HistorianPerformanceCounter
    {
        private static readonly ConcurrentDictionary<string, long> Counters = new ConcurrentDictionary<string, long>();

        private static void Add(string name, long value)
        {
            Counters.AddOrUpdate(name, value, (key, old) => old + value);
        }
    }
}
