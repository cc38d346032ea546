namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// A folder of tags and of other groups.
    /// </summary>
    public class TagGroup
    {
        public string GroupID { get; set; }

        public string GroupName { get; set; }

        public string ParentID { get; set; }

        public string Scope { get; set; }

        public string Type { get; set; }

        public IEnumerable<Tag> Tags { get; set; }

        public IEnumerable<TagGroup> TagGroups { get; set; }
    }
}
