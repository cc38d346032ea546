// Stand-in for the historian's document store: a tenant's system detector records.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Models.SystemDetectorManagement;
    using ElleLix.Historian.Repositories;

    public sealed class SystemDetectorRepository : ISystemDetectorRepository
    {
        private readonly TenantStore store;

        public SystemDetectorRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gets the records that the where clause over c (FQN, RelatedFQN, Score, Type) passes.
        /// </summary>
        public Task<IEnumerable<SystemDetector>> GetAllForTenantAsync(SystemDetectorParameters parameters)
        {
            var test = TagWhereClause.Parse(parameters.WhereClause);
            lock (this.store)
            {
                var rows = this.store.SystemDetectors
                    .Where(r => test(new Dictionary<string, object> { { "FQN", r.FQN }, { "RelatedFQN", r.RelatedFQN }, { "Score", r.Score }, { "Type", r.Type } }))
                    .Select(r => new SystemDetector { FQN = r.FQN, RelatedFQN = r.RelatedFQN, Score = r.Score, Type = r.Type })
                    .ToList();
                return Task.FromResult<IEnumerable<SystemDetector>>(rows);
            }
        }

        /// <summary>
        /// A record replaces the one of the same FQN and RelatedFQN, in any case.
        /// </summary>
        public Task<SystemDetectorResponse> UpsertAsync(Collection<SystemDetector> systemDetectors, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (this.store)
            {
                foreach (var record in systemDetectors)
                {
                    this.store.SystemDetectors.RemoveAll(r => string.Equals(r.FQN, record.FQN, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.RelatedFQN, record.RelatedFQN, StringComparison.OrdinalIgnoreCase));
                    this.store.SystemDetectors.Add(new SystemDetector { FQN = record.FQN, RelatedFQN = record.RelatedFQN, Score = record.Score, Type = record.Type });
                }
            }

            return Task.FromResult(new SystemDetectorResponse { StatusCode = HttpStatusCode.OK });
        }
    }
}
