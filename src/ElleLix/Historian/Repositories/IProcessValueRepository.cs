namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's stored samples.
    /// </summary>
    public interface IProcessValueRepository
    {
        /// <summary>
        /// Gets a page of the samples the query picks; the parsed skip token resumes a query.
        /// </summary>
        Task<RepositoryResponse<ProcessValue>> GetValues(CancellationToken cancellationToken, HistorianQueryParameter query, Dictionary<string, object> parsedSkipToken);

        /// <summary>
        /// Gets all the samples the query picks.
        /// </summary>
        Task<IEnumerable<ProcessValue>> GetValues(HistorianQueryParameter query);
    }
}
