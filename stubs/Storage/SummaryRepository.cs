// Stand-in for the historian's time-series store: summaries of a tenant's stored samples.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class SummaryRepository : ISummaryRepository
    {
        private readonly TenantStore store;

        public SummaryRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gives, for each of the query's tags that has samples, one summary per interval of
        /// Resolution milliseconds from StartTime up to EndTime (one interval when Resolution is
        /// 0). The licence stand-in refuses, so LicenseViolation is set.
        /// </summary>
        public Task<RepositoryResponse<Summary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query)
        {
            var rows = new RepositoryResponse<Summary> { LicenseViolation = true };
            var start = query.StartTime.Value;
            var end = query.EndTime.Value;
            lock (this.store)
            {
                foreach (var fqn in query.FullyQualifiedTagNames ?? Enumerable.Empty<string>())
                {
                    var key = this.store.Samples.Keys.FirstOrDefault(k => k.Equals(fqn, StringComparison.OrdinalIgnoreCase));
                    if (key == null)
                    {
                        continue;
                    }

                    var samples = this.store.Samples[key].OrderBy(s => s.DateTime).ToList();
                    for (var from = start; from < end;)
                    {
                        var to = query.Resolution > 0 && from.AddMilliseconds(query.Resolution) < end ? from.AddMilliseconds(query.Resolution) : end;
                        rows.Add(SampleSummaries.Summarize(key, samples, from, to, query.Option));
                        from = to;
                    }
                }
            }

            return Task.FromResult(rows);
        }
    }
}
