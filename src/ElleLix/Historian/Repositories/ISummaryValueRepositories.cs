namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Models.Events;
    using Microsoft.AspNet.OData.Query;

    /// <summary>
    /// Analog summaries of the tenant's stored samples.
    /// </summary>
    public interface IAnalogSummaryRepository
    {
        /// <summary>
        /// Gets a page of summaries, one per tag and interval; the parsed skip token resumes a query.
        /// </summary>
        Task<RepositoryResponse<AnalogSummary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken);
    }

    /// <summary>
    /// State summaries of the tenant's stored samples.
    /// </summary>
    public interface IStateSummaryRepository
    {
        /// <summary>
        /// Gets a page of summaries, one per tag, interval and state; the parsed skip token resumes a query.
        /// </summary>
        Task<RepositoryResponse<StateSummary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken = null);
    }

    /// <summary>
    /// Summaries of the alarm events.
    /// </summary>
    public interface IEventSummaryRepository
    {
        /// <summary>
        /// Gets the caller's alarm events grouped as the query asks.
        /// </summary>
        IEnumerable<EventSummary> GetEventSummary(ODataQueryOptions options, IPrincipal user);
    }
}
