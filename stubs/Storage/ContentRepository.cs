// Stand-in for the historian's document store: a tenant's content items, as one caller sees them.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.ODataV2;
    using ElleLix.Historian.Repositories;
    using Newtonsoft.Json;

    /// <summary>
    /// A caller sees its own items and the shared ones (those with a SharedDateTime). Owners
    /// change and delete their items; administrators any item; an API key writes for UserID.
    /// </summary>
    public sealed class ContentRepository : IContentRepository
    {
        private readonly TenantStore store;
        private readonly string user;
        private readonly bool isAdmin;

        public ContentRepository(TenantStore store, IPrincipal principal)
        {
            this.store = store;
            this.user = principal.Identity.Name;
            this.isAdmin = ODataControllerBase.IsAdminUser(principal);
        }

        /// <summary>
        /// Gets the visible items of the query's types (charts only for an embedded chart), URLs,
        /// names and keywords, by name, or the caller's last accessed first; Top (at most 500) after
        /// Skip. LayoutInfo comes, as an open property, only with IncludeLayoutData; UpdateLookup
        /// marks the page as accessed now.
        /// </summary>
        public Task<RepositoryResponse<Content>> GetContentsAsync(ContentQueryParameter query)
        {
            lock (this.store)
            {
                var rows = this.store.Contents.Where(c => this.CanSee(c)
                    && (query.ContentType == null || query.ContentType.Contains(c.ContentType ?? (int)ContentType.Layout))
                    && (!query.IsEmbedChart || c.ContentType == (int)ContentType.Chart)
                    && (query.URL == null || query.URL.Contains(c.URL))
                    && (query.Name == null || query.Name.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                    && (query.Keywords == null || (c.Keywords ?? Enumerable.Empty<string>()).Intersect(query.Keywords, StringComparer.OrdinalIgnoreCase).Any())
                    && (!query.LookupLastAccessedContents || (c.UserID == this.user && c.LastAccessedDateTime.HasValue)));
                rows = query.LookupLastAccessedContents
                    ? rows.OrderByDescending(c => c.LastAccessedDateTime)
                    : rows.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.URL, StringComparer.Ordinal);
                var all = rows.ToList();
                var take = query.Top > 0 && query.Top < 500 ? query.Top : 500;
                var page = new RepositoryResponse<Content>();
                foreach (var content in all.Skip(query.Skip).Take(take))
                {
                    if (query.UpdateLookup)
                    {
                        content.LastAccessedDateTime = DateTimeOffset.UtcNow;
                    }

                    var copy = Copy(content);
                    copy.LayoutInfo = query.IncludeLayoutData ? copy.LayoutInfo : null;
                    copy.DynamicProperties = copy.LayoutInfo == null ? null : new Dictionary<string, object> { { "LayoutInfo", copy.LayoutInfo } };

                    page.Add(copy);
                }

                if (query.Skip + take < all.Count)
                {
                    var next = JsonConvert.DeserializeObject<ContentQueryParameter>(JsonConvert.SerializeObject(query));
                    next.Skip += take;
                    page.SkipToken = JsonConvert.SerializeObject(next);
                }

                return Task.FromResult(page);
            }
        }

        /// <summary>
        /// Duplicate copies the item at URL as the caller's; Update changes the item at URL;
        /// Overwrite replaces the owner's item of the same name, or creates; a create fails with
        /// 409 when the owner has an item of that name.
        /// </summary>
        public Task<ContentResponse> UpsertAsync(Content content, CancellationToken cancellationToken)
        {
            lock (this.store)
            {
                var owner = (content.IsApiKey || content.IsAdminUser) && !string.IsNullOrWhiteSpace(content.UserID) ? content.UserID : this.user;
                Content stored;
                if (content.Duplicate || content.Update)
                {
                    stored = this.store.Contents.FirstOrDefault(c => c.URL == content.URL && (this.CanSee(c) || content.IsAdminUser));
                    if (stored == null)
                    {
                        return Task.FromResult(ContentHelper.GetFailureResponse(string.Format("Content '{0}' doesn't exist", content.URL), HttpStatusCode.NotFound));
                    }

                    if (content.Duplicate)
                    {
                        var copy = Copy(stored);
                        copy.Name = content.Name;
                        copy.Keywords = content.Keywords != null && content.Keywords.Any() ? content.Keywords : stored.Keywords;
                        copy.SharedMode = content.SharedMode;
                        return Task.FromResult(this.Insert(copy, this.user, this.user, null));
                    }

                    if (stored.UserID != owner && !content.IsAdminUser)
                    {
                        return Task.FromResult(ContentHelper.GetFailureResponse(string.Format("User is not permitted to update content '{0}'", content.URL), HttpStatusCode.Unauthorized));
                    }

                    content.Name = string.IsNullOrWhiteSpace(content.Name) ? stored.Name : content.Name;
                    return Task.FromResult(this.Replace(stored, content));
                }

                stored = this.store.Contents.FirstOrDefault(c => c.UserID == owner && string.Equals(c.Name, content.Name, StringComparison.OrdinalIgnoreCase));
                if (stored != null && content.Overwrite)
                {
                    return Task.FromResult(this.Replace(stored, content));
                }

                if (stored != null)
                {
                    return Task.FromResult(ContentHelper.GetFailureResponse(string.Format("Content name '{0}' already exists", content.Name), HttpStatusCode.Conflict));
                }

                var byKey = content.IsApiKey || (content.IsAdminUser && owner != this.user);
                return Task.FromResult(this.Insert(content, owner, byKey ? content.CreatedUserFirstName : this.user, byKey ? content.CreatedUserLastName : null));
            }
        }

        /// <summary>
        /// Deletes the items; an unknown one fails with 404, another's with 401 unless the caller
        /// is an administrator.
        /// </summary>
        public Task<ContentResponse> DeleteAsync(IEnumerable<string> urls, CancellationToken cancellationToken)
        {
            lock (this.store)
            {
                var failures = new List<ContentResult>();
                foreach (var url in urls.Distinct())
                {
                    var stored = this.store.Contents.FirstOrDefault(c => c.URL == url && (this.CanSee(c) || this.isAdmin));
                    if (stored == null)
                    {
                        failures.Add(new ContentResult { Key = url, StatusCode = HttpStatusCode.NotFound, ErrorMessage = string.Format("Content '{0}' doesn't exist", url) });
                    }
                    else if (stored.UserID != this.user && !this.isAdmin)
                    {
                        failures.Add(new ContentResult { Key = url, StatusCode = HttpStatusCode.Unauthorized, ErrorMessage = string.Format("User is not permitted to delete content '{0}'", url) });
                    }
                    else
                    {
                        this.store.Contents.Remove(stored);
                    }
                }

                if (!failures.Any())
                {
                    return Task.FromResult(ContentHelper.SuccessResponse);
                }

                var response = ContentHelper.GetFailureResponse("Delete content failed", ContentHelper.GetResponseStatus(failures));
                response.OperationStatus = failures.Count < urls.Distinct().Count() ? ContentStatus.PartialSuccess : ContentStatus.Failure;
                response.FailedResults = failures;
                return Task.FromResult(response);
            }
        }

        private static Content Copy(Content content)
        {
            return (Content)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(content, null);
        }

        private static bool IsShared(int sharedMode)
        {
            return sharedMode == 74 || sharedMode == 98;
        }

        private static ContentResponse Stored(Content content)
        {
            var response = ContentHelper.SuccessResponse;
            var copy = Copy(content);
            copy.DynamicProperties = null;
            response.Contents = new List<Content> { copy };
            return response;
        }

        private bool CanSee(Content content)
        {
            return content.UserID == this.user || content.SharedDateTime.HasValue;
        }

        private ContentResponse Insert(Content content, string owner, string firstName, string lastName)
        {
            content.URL = content.Id = ContentHelper.GenerateShortGuid();
            content.UserID = owner;
            content.DynamicProperties = null;
            content.CreatedUserFirstName = firstName;
            content.CreatedUserLastName = lastName;
            content.CreatedDateTime = content.LastModifiedDateTime = DateTimeOffset.UtcNow;
            content.LastAccessedDateTime = content.CreatedDateTime;
            content.SharedDateTime = IsShared(content.SharedMode) ? content.CreatedDateTime : (DateTimeOffset?)null;
            this.store.Contents.Add(content);
            return Stored(content);
        }

        /// <summary>
        /// Takes the new fields into the stored item; URL, owner and creation stay.
        /// </summary>
        private ContentResponse Replace(Content stored, Content content)
        {
            stored.Name = content.Name;
            stored.ContentType = content.ContentType;
            stored.Keywords = content.Keywords;
            stored.LayoutInfo = content.LayoutInfo;
            stored.ChartType = content.ChartType;
            stored.Location = content.Location;
            stored.ProductName = content.ProductName;
            stored.SharedDateTime = IsShared(content.SharedMode) ? stored.SharedDateTime ?? DateTimeOffset.UtcNow : (DateTimeOffset?)null;
            stored.SharedMode = content.SharedMode;
            stored.LastAccessedDateTime = stored.LastModifiedDateTime = DateTimeOffset.UtcNow;
            return Stored(stored);
        }
    }
}
