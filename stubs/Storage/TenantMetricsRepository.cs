// Stand-in for the historian's stores: counts of a tenant's tags.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class TenantMetricsRepository : ITenantMetricsRepository
    {
        private readonly TenantStore store;

        public TenantMetricsRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Counts the tenant's tags, and its tag versions, the current ones included.
        /// </summary>
        public Task<NamespaceMetrics> GetTenantMetricsByNamespaceAsync()
        {
            lock (this.store)
            {
                return Task.FromResult(new NamespaceMetrics
                {
                    Id = this.store.Tenant.TenantId,
                    TagCount = (ulong)this.store.Tags.Count,
                    TagHistoryCount = (ulong)(this.store.Tags.Count + this.store.TagHistory.Count)
                });
            }
        }
    }
}
