namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's chart clicks.
    /// </summary>
    public interface IChartClickEventRepository
    {
        Task<IEnumerable<ChartClickEvent>> GetEventsAsync();

        /// <summary>
        /// Adds the events; true when they are stored.
        /// </summary>
        Task<bool> PostEventAsync(IEnumerable<ChartClickEvent> events);
    }
}
