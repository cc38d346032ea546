// Stand-in for the historian's document store: a tenant's tags.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class TagRepository : ITagRepository
    {
        private readonly TenantStore store;

        private readonly bool onPremise;

        public TagRepository(TenantStore store, bool onPremise)
        {
            this.store = store;
            this.onPremise = onPremise;
        }

        /// <summary>
        /// Gets the tags named by FQN or id (either list, when one is given) that the where clause
        /// passes, ordered by FQN, after the FQN of the skip token; with AllVersions each comes
        /// with its earlier versions. The caller skips, so a page holds Skip + Top tags; all of
        /// them with Count or a Top of 0 or less. On premise the skip token is an offset, the
        /// store skips it and Skip, and a Key picks the tags of that group (Source is its name).
        /// </summary>
        public RepositoryResponse<Tag> GetAllTags(TagRepositoryRequest request)
        {
            var test = TagWhereClause.Parse(request.WhereClause);
            var names = new HashSet<string>(request.FullyQualifiedNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(request.TagIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            lock (this.store)
            {
                var group = request.Key == null ? null : this.store.TagGroups.FirstOrDefault(g => g.GroupID.Equals(request.Key, StringComparison.OrdinalIgnoreCase));
                var tags = (request.AllVersions ? this.store.Tags.Concat(this.store.TagHistory) : this.store.Tags)
                    .Where(t => (names.Count == 0 && ids.Count == 0) || names.Contains(t.FQN) || (t.TagId != null && ids.Contains(t.TagId)))
                    .Where(t => this.onPremise || request.SkipToken == null || string.CompareOrdinal(t.FQN, request.SkipToken) > 0)
                    .Where(t => !this.onPremise || request.Key == null || (group != null && group.GroupName == t.Source))
                    .Where(t => test(TagWhereClause.Document(t)))
                    .OrderBy(t => t.FQN, StringComparer.Ordinal)
                    .Select(t => Copy(t, request.IncludeExtendedProperties));
                if (!request.Count && request.Top > 0)
                {
                    var fqns = tags.Select(t => t.FQN).Distinct();
                    var page = new HashSet<string>(this.onPremise
                        ? fqns.Skip(request.Skip + int.Parse(request.SkipToken ?? "0", CultureInfo.InvariantCulture)).Take(request.Top)
                        : fqns.Take(request.Top + request.Skip));
                    tags = tags.Where(t => page.Contains(t.FQN));
                }

                return new RepositoryResponse<Tag>(tags) { LicenseViolation = true };
            }
        }

        public Task<Tag> GetTagByFullyQualifiedNameAsync(string fullyQualifiedName, bool includeExtendedProperties)
        {
            lock (this.store)
            {
                var tag = this.store.Tags.FirstOrDefault(t => t.FQN.Equals(fullyQualifiedName, StringComparison.OrdinalIgnoreCase));
                return Task.FromResult(tag == null ? null : Copy(tag, includeExtendedProperties));
            }
        }

        /// <summary>
        /// Deletes the named tags with their earlier versions: 200 when all were there, 207 when
        /// some were, 404 when none was.
        /// </summary>
        public Task<TagDeleteResponse> DeleteTagsByTagNamesAsync(TagRepositoryRequest request)
        {
            var names = new HashSet<string>(request.FullyQualifiedNames, StringComparer.OrdinalIgnoreCase);
            lock (this.store)
            {
                var deleted = this.store.Tags.Where(t => names.Contains(t.FQN)).Select(t => t.FQN).ToList();
                this.store.Tags.RemoveAll(t => names.Contains(t.FQN));
                this.store.TagHistory.RemoveAll(t => names.Contains(t.FQN));
                var missing = names.Except(deleted, StringComparer.OrdinalIgnoreCase).ToList();
                return Task.FromResult(new TagDeleteResponse
                {
                    StatusCode = missing.Count == 0 ? HttpStatusCode.OK : deleted.Count == 0 ? HttpStatusCode.NotFound : (HttpStatusCode)207,
                    Success = missing.Count == 0,
                    Content = "Deleted: " + string.Join(", ", deleted) + (missing.Count == 0 ? string.Empty : ". Not found: " + string.Join(", ", missing)),
                    ErrorMessage = missing.Count == 0 ? null : "Tags not found: " + string.Join(", ", missing)
                });
            }
        }

        /// <summary>
        /// Gets the tags an OData filter picks, ordered by FQN, after the FQN of the skip token.
        /// </summary>
        public IEnumerable<Tag> GetAll(string filter, string skipToken)
        {
            lock (this.store)
            {
                var tags = this.store.Tags
                    .Where(t => skipToken == null || string.CompareOrdinal(t.FQN, skipToken) > 0)
                    .OrderBy(t => t.FQN, StringComparer.Ordinal)
                    .Select(t => Copy(t, true))
                    .ToList();
                return ODataFilter.Apply(tags, filter).ToList();
            }
        }

        /// <summary>
        /// Gives a copy of the tag that the caller may keep while the store changes.
        /// </summary>
        internal static Tag Copy(Tag tag, bool withExtendedProperties)
        {
            return new Tag
            {
                FQN = tag.FQN, TagId = tag.TagId, Source = tag.Source, TagName = tag.TagName, TagType = tag.TagType,
                Description = tag.Description, EngUnit = tag.EngUnit, EngUnitMin = tag.EngUnitMin, EngUnitMax = tag.EngUnitMax,
                InterpolationType = tag.InterpolationType, MessageOn = tag.MessageOn, MessageOff = tag.MessageOff,
                ExtendedProperties = withExtendedProperties && tag.ExtendedProperties != null ? new Dictionary<string, object>(tag.ExtendedProperties) : null
            };
        }
    }
}
