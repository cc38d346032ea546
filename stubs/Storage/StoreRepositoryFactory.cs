// Stand-in for the historian's stores: gives the caller's tenant's repositories.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Linq;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.DataModel;
    using ElleLix.Historian.Repositories;

    /// <summary>
    /// Finds the caller's tenant by its tenant claim; on premise, where callers have none, the
    /// first tenant of the data file. A caller without a tenant gets no repository.
    /// </summary>
    public sealed partial class StoreRepositoryFactory : IRepositoryFactory
    {
        private readonly DataFile data;

        public StoreRepositoryFactory(DataFile data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gives the caller's tenant, or null.
        /// </summary>
        public TenantStore Resolve(IPrincipal user)
        {
            if (user is WindowsPrincipal)
            {
                return this.data.Tenants.FirstOrDefault();
            }

            var tenantId = (user as ClaimsPrincipal)?.FindFirst(SignIn.TenantClaim)?.Value;
            return this.data.Tenants.FirstOrDefault(t => t.Tenant.TenantId == tenantId);
        }

        public Task<ITenantMetricsRepository> GetTenantMetricsRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ITenantMetricsRepository>(store == null ? null : new TenantMetricsRepository(store));
        }

        public Task<ITagRepository> GetTagRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ITagRepository>(store == null ? null : new TagRepository(store, user is WindowsPrincipal));
        }

        public Task<IProcessValueRepository> GetProcessValueRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<IProcessValueRepository>(store == null ? null : new ProcessValueRepository(store));
        }

        public Task<IDataSourceRepository> GetDataSourceRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<IDataSourceRepository>(store == null ? null : new DataSourceRepository(store));
        }
    }
}
