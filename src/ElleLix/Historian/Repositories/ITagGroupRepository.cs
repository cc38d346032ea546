namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's tag groups.
    /// </summary>
    public interface ITagGroupRepository
    {
        /// <summary>
        /// In the cloud, gets the groups an OData filter picks (all for null); on premise, gets
        /// the children of the parent key (the roots for null) from the offset.
        /// </summary>
        IEnumerable<TagGroup> GetAll(string filterOrParentKey, string offset);

        /// <summary>
        /// Gets the group of that id, or null.
        /// </summary>
        Task<TagGroup> GetTagGroupByIdAsync(string groupId);
    }
}
