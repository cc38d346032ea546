namespace ElleLix.Historian.OData
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Web;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.OData.Helpers;
    using ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// Builds process value and summary queries from posted bodies.
    /// </summary>
    public static partial class QueryHelper
    {
        private const int MaxQueryTop = 5000;

        /// <summary>
        /// Tells whether the query string holds a SQL statement (key "sql" in any case).
        /// </summary>
        public static bool CheckforSQLFilter(HttpRequestMessage request)
        {
            return HttpUtility.ParseQueryString(request.RequestUri.Query).AllKeys
                .Any(k => string.Equals(k, "SQL", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a process value query from a posted body: its tags, window (an hour up to now
        /// by default), retrieval mode (BestFit by default), resolution, Top (at most 5000) and Skip.
        /// </summary>
        public static HistorianQueryParameter BuildQuery(DataQueryParameter parameter)
        {
            var query = new HistorianQueryParameter { RetrievalMode = parameter.RetrievalMode ?? "BestFit" };
            Fill(query, parameter);
            QueryTimeHelper.UpdateQueryDateTime(query, false);
            return query;
        }

        /// <summary>
        /// Builds a summary query from a posted body as BuildQuery does (retrieval mode Cyclic by
        /// default), with its time zone; a predefined summary sets the resolution and widens the
        /// window to whole intervals.
        /// </summary>
        public static SummaryQueryParameter BuildSummaryQuery(DataQueryParameter parameter)
        {
            var query = new SummaryQueryParameter
            {
                RetrievalMode = parameter.RetrievalMode ?? "Cyclic",
                Version = "Latest",
                TimeZone = parameter.TimeZone
            };
            Fill(query, parameter);
            if (string.IsNullOrWhiteSpace(parameter.PredefinedSummary))
            {
                QueryTimeHelper.UpdateQueryDateTime(query, true);
            }
            else
            {
                UpdatePredefinedSummaryQuery(query, parameter.PredefinedSummary);
            }

            return query;
        }

        private static void Fill(HistorianQueryParameter query, DataQueryParameter parameter)
        {
            query.FullyQualifiedTagNames = parameter.FQN?.Distinct().OrderBy(f => f).ToList();
            query.StartTime = parameter.StartDateTime;
            query.EndTime = parameter.EndDateTime;
            query.Resolution = parameter.Resolution ?? 0;
            query.Top = Math.Min(parameter.Top ?? MaxQueryTop, MaxQueryTop);
            query.Skip = parameter.Skip ?? 0;
        }
    }
}
