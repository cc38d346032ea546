// Stand-in for the historian's time-series store: a tenant's stored samples.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed partial class ProcessValueRepository : IProcessValueRepository
    {
        private readonly TenantStore store;

        public ProcessValueRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gets a page of Top rows (all when Top is 0) after Skip rows, or after the offset of the
        /// parsed token. When rows remain, the token of the next page is "query|offset", the
        /// query as Base64 JSON. The licence stand-in refuses, so LicenseViolation is set.
        /// </summary>
        public Task<RepositoryResponse<ProcessValue>> GetValues(CancellationToken cancellationToken, HistorianQueryParameter query, Dictionary<string, object> parsedSkipToken)
        {
            var offset = parsedSkipToken != null ? (int)parsedSkipToken["Offset"] : query.Skip;
            var rows = this.Retrieve(query);
            return Task.FromResult(Page(rows, query, offset));
        }

        /// <summary>
        /// Gives the page of rows at the offset, with the next page's token when rows remain.
        /// </summary>
        public static RepositoryResponse<T> Page<T>(List<T> rows, object query, int offset)
        {
            var top = (query as BaseQueryParameter2)?.Top ?? 0;
            var take = top > 0 ? top : rows.Count;
            var page = new RepositoryResponse<T>(rows.Skip(offset).Take(take)) { LicenseViolation = true };
            if (offset + take < rows.Count)
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(query);
                page.SkipToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)) + "|" + (offset + take);
                page.EnableTimeBasedPagination = true;
            }

            return page;
        }

        /// <summary>
        /// Gets the samples of the query's tags between its start and end, by tag and time.
        /// </summary>
        public Task<IEnumerable<ProcessValue>> GetValues(HistorianQueryParameter query)
        {
            return Task.FromResult<IEnumerable<ProcessValue>>(this.Read(query).ToList());
        }

        private IEnumerable<ProcessValue> Read(HistorianQueryParameter query)
        {
            lock (this.store)
            {
                var rows = new List<ProcessValue>();
                foreach (var fqn in query.FullyQualifiedTagNames ?? Enumerable.Empty<string>())
                {
                    var key = this.store.Samples.Keys.FirstOrDefault(k => k.Equals(fqn, StringComparison.OrdinalIgnoreCase));
                    if (key == null)
                    {
                        continue;
                    }

                    rows.AddRange(this.store.Samples[key]
                        .Where(s => (!query.StartTime.HasValue || s.DateTime >= query.StartTime.Value) && (!query.EndTime.HasValue || s.DateTime <= query.EndTime.Value))
                        .OrderBy(s => s.DateTime)
                        .Select(s => new ProcessValue { FullyQualifiedName = key, DateTime = s.DateTime, OpcQuality = s.OpcQuality, Value = s.Value, StringValue = s.StringValue }));
                }

                return rows;
            }
        }
    }
}
