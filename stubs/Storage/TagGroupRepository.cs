// Stand-in for the historian's document store: a tenant's tag groups.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class TagGroupRepository : ITagGroupRepository
    {
        private readonly TenantStore store;

        public TagGroupRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Without an offset (the cloud), gives the groups the OData filter picks; with one (on
        /// premise), the children of the parent key, or the roots for null, from the offset.
        /// </summary>
        public IEnumerable<TagGroup> GetAll(string filterOrParentKey, string offset)
        {
            lock (this.store)
            {
                if (offset == null)
                {
                    return ODataFilter.Apply(this.store.TagGroups, filterOrParentKey).ToList();
                }

                return this.store.TagGroups
                    .Where(g => string.IsNullOrEmpty(filterOrParentKey) ? string.IsNullOrEmpty(g.ParentID) : filterOrParentKey.Equals(g.ParentID, StringComparison.OrdinalIgnoreCase))
                    .Skip(int.Parse(offset, CultureInfo.InvariantCulture))
                    .ToList();
            }
        }

        public Task<TagGroup> GetTagGroupByIdAsync(string groupId)
        {
            lock (this.store)
            {
                return Task.FromResult(this.store.TagGroups.FirstOrDefault(g => g.GroupID.Equals(groupId, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }
}
