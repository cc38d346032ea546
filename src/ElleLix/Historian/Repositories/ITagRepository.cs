namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's tag documents.
    /// </summary>
    public interface ITagRepository
    {
        /// <summary>
        /// Gets the tags that the request's names and where clause pick, ordered by FQN.
        /// </summary>
        IEnumerable<Tag> GetAllTags(TagRepositoryRequest request);
    }
}
