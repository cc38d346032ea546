// Stand-in for the historian's stores: gives the caller's tenant's summary, tag group and tag
// extended property repositories.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Repositories;

    public sealed partial class StoreRepositoryFactory
    {
        public Task<ISummaryRepository> GetSummaryRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ISummaryRepository>(store == null ? null : new SummaryRepository(store));
        }

        public Task<ITagGroupRepository> GetTagGroupRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ITagGroupRepository>(store == null ? null : new TagGroupRepository(store));
        }

        public Task<ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ITagExtendedPropertiesRepository>(store == null ? null : new TagExtendedPropertiesRepository(store));
        }
    }
}
