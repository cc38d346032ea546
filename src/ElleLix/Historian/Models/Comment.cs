namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A stored comment.
    /// </summary>
    public class Comment
    {
        public string Id { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the name of a <see cref="CommentSharedMode"/> value.
        /// </summary>
        public string SharedMode { get; set; }

        public DateTimeOffset? SharedTime { get; set; }

        public string Location { get; set; }

        public DateTimeOffset DateCreated { get; set; }

        public DateTimeOffset DateModified { get; set; }

        public string Type { get; set; }

        public string CreatedUserId { get; set; }

        public string CreatedUserGivenName { get; set; }

        public string CreatedUserFamilyName { get; set; }

        /// <summary>
        /// Gets or sets whether the comment replaces a stored one.
        /// </summary>
        public bool Update { get; set; }

        /// <summary>
        /// Gets or sets the properties of the comment's type, such as FQN and DateTime.
        /// </summary>
        public Dictionary<string, object> DynamicProperties { get; set; }
    }
}
