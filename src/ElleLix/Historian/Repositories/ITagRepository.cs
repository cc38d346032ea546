namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's tag documents.
    /// </summary>
    public interface ITagRepository
    {
        /// <summary>
        /// Gets the tags that the request's names and where clause pick, ordered by FQN.
        /// </summary>
        RepositoryResponse<Tag> GetAllTags(TagRepositoryRequest request);

        /// <summary>
        /// Gets the tag of that FQN, or null.
        /// </summary>
        Task<Tag> GetTagByFullyQualifiedNameAsync(string fullyQualifiedName, bool includeExtendedProperties);

        /// <summary>
        /// Deletes the tags the request names.
        /// </summary>
        Task<TagDeleteResponse> DeleteTagsByTagNamesAsync(TagRepositoryRequest request);

        /// <summary>
        /// Gets the tags that an OData filter picks, ordered by FQN, after the FQN of the skip token.
        /// </summary>
        IEnumerable<Tag> GetAll(string filter, string skipToken);
    }
}
