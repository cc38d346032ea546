namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The comments the caller can see and write.
    /// </summary>
    public interface ICommentRepository
    {
        /// <summary>
        /// Gets the comment, or null.
        /// </summary>
        Task<Comment> GetCommentByIdAsync(string id, CancellationToken cancellationToken);

        Task<CommentResponse> DeleteCommentsAsync(List<string> ids, CancellationToken cancellationToken);

        /// <summary>
        /// Stores new comments and merges updates (Update set) into the stored ones.
        /// </summary>
        Task<CommentResponse> UpsertAsync(List<Comment> comments, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a page of the comments the query picks; SkipToken is the next page's query as JSON.
        /// </summary>
        Task<RepositoryResponse<Comment>> GetComments(CommentQueryParameter query);
    }
}
