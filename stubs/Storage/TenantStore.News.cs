// Stand-in for the historian's news store: a tenant's stories, news settings and chart clicks.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Collections.Generic;
    using ElleLix.Historian.Models;

    public sealed partial class TenantStore
    {
        /// <summary>
        /// Gets or sets the stories; Properties hold "datetime", "location" and the rest.
        /// </summary>
        public List<News> News { get; set; } = new List<News>();

        /// <summary>
        /// Gets or sets each user's news time zones, by user name.
        /// </summary>
        public Dictionary<string, List<NewsTimeZone>> NewsTimeZones { get; set; } = new Dictionary<string, List<NewsTimeZone>>();

        /// <summary>
        /// Gets or sets the stories each user drilled into, by user name.
        /// </summary>
        public Dictionary<string, List<NewsDrill>> NewsDrills { get; set; } = new Dictionary<string, List<NewsDrill>>();

        public List<ChartClickEvent> ChartClickEvents { get; set; } = new List<ChartClickEvent>();
    }
}
