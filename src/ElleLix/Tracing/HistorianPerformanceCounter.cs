/*
 * Keeps running totals in one process-wide dictionary keyed by counter name. The Request methods
 * add 1 per call, and the Time methods add the elapsed whole milliseconds. A name appears only
 * when its first Add runs. Nothing in this class reads or resets the totals.
 */
namespace ElleLix.Tracing
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// Counts requests and adds up their times, per counter name.
    /// </summary>
    public static class HistorianPerformanceCounter
    {
        /// <summary>
        /// Shared by every thread that records, so all updates go through the dictionary's atomic
        /// AddOrUpdate rather than a read followed by a write.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> Counters = new ConcurrentDictionary<string, long>();

        public static void RecordProcessValueRetrievalRequest() => Add("ProcessValueRetrievalRequest", 1);

        /// <summary>
        /// The cast truncates toward zero: 1.9 ms adds 1, and any span under one millisecond adds
        /// 0.
        /// </summary>
        public static void RecordProcessValueRetrievalTime(TimeSpan elapsed) => Add("ProcessValueRetrievalTime", (long)elapsed.TotalMilliseconds);

        public static void RecordTagRetrievalTime(TimeSpan elapsed) => Add("TagRetrievalTime", (long)elapsed.TotalMilliseconds);

        public static void RecordTagSearchRetrievalRequest() => Add("TagSearchRetrievalRequest", 1);

        public static void RecordTagSearchRetrievalTime(TimeSpan elapsed) => Add("TagSearchRetrievalTime", (long)elapsed.TotalMilliseconds);

        public static void RecordTagSuggestRetrievalRequest() => Add("TagSuggestRetrievalRequest", 1);

        public static void RecordTagSuggestRetrievalTime(TimeSpan elapsed) => Add("TagSuggestRetrievalTime", (long)elapsed.TotalMilliseconds);

        public static void RecordCommentRetrievalRequest() => Add("CommentRetrievalRequest", 1);

        public static void RecordCommentRetrievalTime(TimeSpan elapsed) => Add("CommentRetrievalTime", (long)elapsed.TotalMilliseconds);

        public static void RecordCommentRetrieval() => Add("CommentRetrieval", 1);

        public static void RecordCommentUpsertRequest() => Add("CommentUpsertRequest", 1);

        public static void RecordCommentUpsertTime(TimeSpan elapsed) => Add("CommentUpsertTime", (long)elapsed.TotalMilliseconds);

        public static void RecordCommentUpsert() => Add("CommentUpsert", 1);

        public static void RecordDataSourceCreationTime(TimeSpan elapsed) => Add("DataSourceCreationTime", (long)elapsed.TotalMilliseconds);

        private static void Add(string name, long value)
        {
            // A new name stores value; otherwise value is added to the old total. Under contention
            // the update delegate may run more than once, but only one result is kept, so no
            // increment is lost.
            Counters.AddOrUpdate(name, value, (key, old) => old + value);
        }
    }
}
