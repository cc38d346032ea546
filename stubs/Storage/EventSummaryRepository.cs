// Stand-in for the historian's event store: the alarm events grouped.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Principal;
    using ElleLix.Historian.Models.Events;
    using ElleLix.Historian.Repositories;
    using Microsoft.AspNet.OData.Query;

    public sealed class EventSummaryRepository : IEventSummaryRepository
    {
        private readonly StoreRepositoryFactory factory;

        public EventSummaryRepository(StoreRepositoryFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Groups the caller's tenant's alarms by the query-string option GroupBy (Source, Type or
        /// an extended property; Source by default). Per group: the alarms, and the milliseconds
        /// they were active (to their return) and unacknowledged (to their acknowledgement), up
        /// to now while not yet. $filter, $orderby, $top and $skip are left to the caller.
        /// </summary>
        public IEnumerable<EventSummary> GetEventSummary(ODataQueryOptions options, IPrincipal user)
        {
            var store = this.factory.Resolve(user);
            if (store == null)
            {
                return Enumerable.Empty<EventSummary>();
            }

            var groupBy = options.Request.GetQueryNameValuePairs()
                .FirstOrDefault(p => p.Key.Equals("GroupBy", StringComparison.OrdinalIgnoreCase)).Value ?? "Source";
            var now = DateTimeOffset.UtcNow;
            lock (store)
            {
                return store.Alarms.GroupBy(a => a.Property(groupBy)).Select(g => new EventSummary
                {
                    GroupName = groupBy,
                    OrderBy = g.Key,
                    NoOfAlarms = g.Count(),
                    TotalMs = (long)g.Sum(a => ((a.ReturnTime ?? now) - a.EventTime).TotalMilliseconds),
                    TotalUnackMs = (long)g.Sum(a => ((a.AckTime ?? now) - a.EventTime).TotalMilliseconds)
                }).ToList();
            }
        }
    }
}
