// Stand-in for the historian's usage store: a tenant's chart clicks.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class ChartClickEventRepository : IChartClickEventRepository
    {
        private readonly TenantStore store;

        public ChartClickEventRepository(TenantStore store)
        {
            this.store = store;
        }

        public Task<IEnumerable<ChartClickEvent>> GetEventsAsync()
        {
            lock (this.store)
            {
                return Task.FromResult<IEnumerable<ChartClickEvent>>(this.store.ChartClickEvents.ToList());
            }
        }

        /// <summary>
        /// Appends the events.
        /// </summary>
        public Task<bool> PostEventAsync(IEnumerable<ChartClickEvent> events)
        {
            lock (this.store)
            {
                this.store.ChartClickEvents.AddRange(events);
                return Task.FromResult(true);
            }
        }
    }
}
