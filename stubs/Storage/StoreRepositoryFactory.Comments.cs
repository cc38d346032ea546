// Stand-in for the historian's stores: the comment, content, news and chart click repositories.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Repositories;

    public sealed partial class StoreRepositoryFactory
    {
        public Task<ICommentRepository> GetCommentRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<ICommentRepository>(store == null ? null : new CommentRepository(store, user));
        }

        public Task<IContentRepository> GetContentRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<IContentRepository>(store == null ? null : new ContentRepository(store, user));
        }

        public Task<INewsRepository> GetNewsRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<INewsRepository>(store == null ? null : new NewsRepository(store, user));
        }

        public Task<IChartClickEventRepository> GetChartClickEventRepositoryAsync(IPrincipal user)
        {
            var store = this.Resolve(user);
            return Task.FromResult<IChartClickEventRepository>(store == null ? null : new ChartClickEventRepository(store));
        }
    }
}
