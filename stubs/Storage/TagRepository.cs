// Stand-in for the historian's document store: a tenant's tags.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class TagRepository : ITagRepository
    {
        private readonly TenantStore store;

        public TagRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gets the tags named by the request, ordered by FQN; a Top of 0 or less takes all.
        /// </summary>
        public IEnumerable<Tag> GetAllTags(TagRepositoryRequest request)
        {
            lock (this.store)
            {
                IEnumerable<Tag> tags = this.store.Tags.OrderBy(t => t.FQN, StringComparer.Ordinal);
                if (request.FullyQualifiedNames != null)
                {
                    var names = new HashSet<string>(request.FullyQualifiedNames, StringComparer.OrdinalIgnoreCase);
                    tags = tags.Where(t => names.Contains(t.FQN));
                }

                if (request.Top > 0)
                {
                    tags = tags.Take(request.Top);
                }

                return tags.ToList();
            }
        }
    }
}
