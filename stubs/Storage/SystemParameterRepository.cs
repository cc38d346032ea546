// Stand-in for the historian's configuration database: its system parameters.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class SystemParameterRepository : ISystemParameterRepository
    {
        private readonly TenantStore store;

        public SystemParameterRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gets the parameters the filter picks, by name, after the name of the skip token.
        /// </summary>
        public IEnumerable<SystemParameter> GetAll(string filter, string skipToken)
        {
            lock (this.store)
            {
                var rows = this.store.SystemParameters
                    .Where(p => skipToken == null || string.Compare(p.Name, skipToken, StringComparison.OrdinalIgnoreCase) > 0)
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(p => new SystemParameter { Name = p.Name, Value = p.Value })
                    .ToList();
                return ODataFilter.Apply(rows, filter).ToList();
            }
        }

        /// <summary>
        /// Names match in any case, as in the configuration database.
        /// </summary>
        public Task<SystemParameter> GetSystemParameterByNameAsync(string name)
        {
            lock (this.store)
            {
                var parameter = this.store.SystemParameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                return Task.FromResult(parameter == null ? null : new SystemParameter { Name = parameter.Name, Value = parameter.Value });
            }
        }
    }
}
