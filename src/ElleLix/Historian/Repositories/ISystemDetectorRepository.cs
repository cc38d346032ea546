namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Models.SystemDetectorManagement;

    /// <summary>
    /// The tenant's system detector records.
    /// </summary>
    public interface ISystemDetectorRepository
    {
        /// <summary>
        /// Gets the records that the where clause picks.
        /// </summary>
        Task<IEnumerable<SystemDetector>> GetAllForTenantAsync(SystemDetectorParameters parameters);

        /// <summary>
        /// Adds the records, or replaces those of the same FQN and RelatedFQN.
        /// </summary>
        Task<SystemDetectorResponse> UpsertAsync(Collection<SystemDetector> systemDetectors, CancellationToken cancellationToken);
    }
}
