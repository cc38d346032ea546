// Stand-in for the historian's document store: a tenant's comments and content items.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using ElleLix.Historian.Models;

    public sealed partial class TenantStore
    {
        /// <summary>
        /// Gets or sets the comments; DynamicProperties hold FQN and DateTime.
        /// </summary>
        public List<Comment> Comments { get; set; } = new List<Comment>();

        /// <summary>
        /// Gets or sets the content items; UserID names the owner.
        /// </summary>
        public List<Content> Contents { get; set; } = new List<Content>();

        /// <summary>
        /// Keeps a comment's DateTime as the DateTimeOffset that the API writes.
        /// </summary>
        partial void CommentsLoaded()
        {
            foreach (var comment in this.Comments)
            {
                if (comment.DynamicProperties != null && comment.DynamicProperties.TryGetValue("DateTime", out var time) && time is DateTime dateTime)
                {
                    comment.DynamicProperties["DateTime"] = new DateTimeOffset(dateTime.ToUniversalTime());
                }
            }
        }
    }
}
