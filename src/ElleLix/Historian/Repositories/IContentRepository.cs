namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The content items the caller can see and write.
    /// </summary>
    public interface IContentRepository
    {
        /// <summary>
        /// Gets a page of the items the query picks; SkipToken is the next page's query as JSON.
        /// </summary>
        Task<RepositoryResponse<Content>> GetContentsAsync(ContentQueryParameter query);

        /// <summary>
        /// Creates, updates, duplicates or overwrites the item, as its flags say.
        /// </summary>
        Task<ContentResponse> UpsertAsync(Content content, CancellationToken cancellationToken);

        Task<ContentResponse> DeleteAsync(IEnumerable<string> urls, CancellationToken cancellationToken);
    }
}
