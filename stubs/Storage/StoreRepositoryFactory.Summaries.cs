// Stand-in for the historian's stores: the analog summary, state summary and event summary
// repositories.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Repositories;

    public sealed partial class StoreRepositoryFactory
    {
        public Task<IAnalogSummaryRepository> GetAnalogSummaryRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<IAnalogSummaryRepository>(store == null ? null : new AnalogSummaryRepository(store));
        }

        public Task<IStateSummaryRepository> GetStateSummaryRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<IStateSummaryRepository>(store == null ? null : new StateSummaryRepository(store));
        }

        public Task<IEventSummaryRepository> GetEventSummaryRepositoryAsync()
        {
            return Task.FromResult<IEventSummaryRepository>(new EventSummaryRepository(this));
        }
    }
}
