// Stand-in for the historian's document store: a tenant's data sources.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed partial class DataSourceRepository : IDataSourceRepository
    {
        private readonly TenantStore store;

        public DataSourceRepository(TenantStore store)
        {
            this.store = store;
        }

        public IEnumerable<DataSource> GetAll(string filter, string skipToken)
        {
            return this.GetAllWithDeleted(filter, skipToken).Where(d => !d.Deleted).ToList();
        }

        /// <summary>
        /// Gets the sources ordered by name, after the name that the skip token holds. The
        /// filter is applied by the callers.
        /// </summary>
        public IEnumerable<DataSource> GetAllWithDeleted(string filter, string skipToken)
        {
            lock (this.store)
            {
                return this.store.DataSources
                    .Where(d => skipToken == null || string.Compare(d.DataSourceName, skipToken, StringComparison.OrdinalIgnoreCase) > 0)
                    .OrderBy(d => d.DataSourceName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public Task<DataSource> GetDataSourceByNameAsync(string name)
        {
            lock (this.store)
            {
                return Task.FromResult(this.store.DataSources.FirstOrDefault(d => d.DataSourceName.Equals(name, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }
}
