// Stand-in for the historian's stores: gives the caller's tenant's search index, tag relations
// and system parameters.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Repositories;

    public sealed partial class StoreRepositoryFactory
    {
        public Task<ISearchServiceRepository> GetSearchServiceRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ISearchServiceRepository>(store == null ? null : new SearchServiceRepository(store));
        }

        public Task<ISystemDetectorRepository> GetSystemDetectorRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ISystemDetectorRepository>(store == null ? null : new SystemDetectorRepository(store));
        }

        /// <summary>
        /// The port names the historian on a machine with several; this one has a single store.
        /// </summary>
        public Task<ISystemParameterRepository> GetSystemParameterRepositoryAsync(IPrincipal user, int port)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ISystemParameterRepository>(store == null ? null : new SystemParameterRepository(store));
        }
    }
}
