namespace ElleLix.Historian.Repositories
{
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// Summaries of the tenant's stored samples over intervals.
    /// </summary>
    public interface ISummaryRepository
    {
        /// <summary>
        /// Gets one summary per tag and interval of the query.
        /// </summary>
        Task<RepositoryResponse<Summary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query);
    }
}
