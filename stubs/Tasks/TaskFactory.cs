// Stand-in for the provisioning service: tenants and their tasks.
namespace ElleLix.Historian.Stubs.Tasks
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.DataModel;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Stubs.Storage;

    public sealed partial class TaskFactory : ITaskFactory
    {
        private readonly StoreRepositoryFactory repositories;

        public TaskFactory(StoreRepositoryFactory repositories)
        {
            this.repositories = repositories;
        }

        public Tenant GetTenant(IPrincipal user)
        {
            return this.repositories.Resolve(user)?.Tenant;
        }

        public Task<Tenant> GetTenantAsync(IPrincipal user)
        {
            return Task.FromResult(this.GetTenant(user));
        }
    }
}
