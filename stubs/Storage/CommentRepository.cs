// Stand-in for the historian's document store: a tenant's comments, as one caller sees them.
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
    using ElleLix.Historian.Repositories;
    using Newtonsoft.Json;

    /// <summary>
    /// Private comments are seen by their creator only; only the creator changes a comment.
    /// </summary>
    public sealed class CommentRepository : ICommentRepository
    {
        private readonly TenantStore store;
        private readonly string user;

        public CommentRepository(TenantStore store, IPrincipal principal)
        {
            this.store = store;
            this.user = principal.Identity.Name;
        }

        public Task<Comment> GetCommentByIdAsync(string id, CancellationToken cancellationToken)
        {
            lock (this.store)
            {
                return Task.FromResult(this.store.Comments.FirstOrDefault(c => c.Id == id && this.CanSee(c)));
            }
        }

        /// <summary>
        /// Gets the comments of the type, FQNs, window and shared mode, by time, Top after Skip.
        /// </summary>
        public Task<RepositoryResponse<Comment>> GetComments(CommentQueryParameter query)
        {
            lock (this.store)
            {
                var fqns = query.FQN == null ? null : new HashSet<string>(query.FQN, StringComparer.OrdinalIgnoreCase);
                var rows = this.store.Comments
                    .Where(c => string.Equals(c.Type, query.Type, StringComparison.OrdinalIgnoreCase)
                        && (fqns == null || fqns.Contains(Property(c, "FQN") as string ?? string.Empty))
                        && Property(c, "DateTime") is DateTimeOffset time && time >= query.StartDateTime && time <= query.EndDateTime
                        && string.Equals(c.SharedMode, query.SharedMode, StringComparison.OrdinalIgnoreCase)
                        && this.CanSee(c))
                    .OrderBy(c => (DateTimeOffset)Property(c, "DateTime")).ThenBy(c => c.Id, StringComparer.Ordinal)
                    .ToList();
                var take = query.Top > 0 ? query.Top : rows.Count;
                var page = new RepositoryResponse<Comment>(rows.Skip(query.Skip).Take(take));
                if (query.Skip + take < rows.Count)
                {
                    var next = JsonConvert.DeserializeObject<CommentQueryParameter>(JsonConvert.SerializeObject(query));
                    next.Skip += take;
                    page.SkipToken = JsonConvert.SerializeObject(next);
                }

                return Task.FromResult(page);
            }
        }

        /// <summary>
        /// Stores new comments as the caller's, and merges updates into the stored comments,
        /// handing their FQN, DateTime and creation back to the comments given. Nothing is
        /// written when any update fails.
        /// </summary>
        public Task<CommentResponse> UpsertAsync(List<Comment> comments, CancellationToken cancellationToken)
        {
            lock (this.store)
            {
                var failures = comments.Where(c => c.Update).Select(c => this.CheckChange(c.Id)).Where(f => f != null).ToList();
                if (failures.Any())
                {
                    return Task.FromResult(Failure(failures));
                }

                foreach (var comment in comments)
                {
                    if (!comment.Update)
                    {
                        comment.CreatedUserId = comment.CreatedUserGivenName = this.user;
                        this.store.Comments.Add(comment);
                        continue;
                    }

                    var stored = this.store.Comments.First(c => c.Id == comment.Id);
                    stored.Text = comment.Text;
                    stored.SharedMode = comment.SharedMode;
                    stored.SharedTime = comment.SharedTime;
                    stored.Location = comment.Location;
                    stored.DateModified = comment.DateModified;
                    comment.Type = stored.Type;
                    comment.DateCreated = stored.DateCreated;
                    comment.CreatedUserId = stored.CreatedUserId;
                    comment.CreatedUserGivenName = stored.CreatedUserGivenName;
                    comment.CreatedUserFamilyName = stored.CreatedUserFamilyName;
                    comment.DynamicProperties = new Dictionary<string, object>(stored.DynamicProperties);
                }

                return Task.FromResult(CommentHelper.SuccessResponse);
            }
        }

        public Task<CommentResponse> DeleteCommentsAsync(List<string> ids, CancellationToken cancellationToken)
        {
            lock (this.store)
            {
                var failures = ids.Select(this.CheckChange).Where(f => f != null).ToList();
                var deleted = ids.Except(failures.Select(f => f.Key)).ToList();
                this.store.Comments.RemoveAll(c => deleted.Contains(c.Id));
                return Task.FromResult(failures.Any() ? Failure(failures) : CommentHelper.SuccessResponse);
            }
        }

        private static object Property(Comment comment, string name)
        {
            object value = null;
            comment.DynamicProperties?.TryGetValue(name, out value);
            return value;
        }

        private static CommentResponse Failure(List<CommentResult> failures)
        {
            var response = CommentHelper.GetFailureResponse(failures[0].ErrorMessage, failures[0].StatusCode);
            response.FailedResults = failures;
            return response;
        }

        private bool CanSee(Comment comment)
        {
            return !string.Equals(comment.SharedMode, CommentSharedMode.Private.ToString(), StringComparison.OrdinalIgnoreCase) || comment.CreatedUserId == this.user;
        }

        /// <summary>
        /// Gives why the caller may not change the comment, or null: 404 unknown, 401 another's.
        /// </summary>
        private CommentResult CheckChange(string id)
        {
            var stored = this.store.Comments.FirstOrDefault(c => c.Id == id && this.CanSee(c));
            if (stored == null)
            {
                return new CommentResult { Key = id, StatusCode = HttpStatusCode.NotFound, ErrorMessage = string.Format("Comment document id: {0} doesn't exist", id) };
            }

            return stored.CreatedUserId == this.user ? null : new CommentResult { Key = id, StatusCode = HttpStatusCode.Unauthorized, ErrorMessage = string.Format("Comment document id: {0} belongs to another user", id) };
        }
    }
}
