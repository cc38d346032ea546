namespace ElleLix.Historian.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// A tag document.
    /// </summary>
    public class Tag
    {
        public string FQN { get; set; }

        /// <summary>
        /// Gets or sets the store's id of the tag.
        /// </summary>
        public string TagId { get; set; }

        public string Source { get; set; }

        public string TagName { get; set; }

        public string TagType { get; set; }

        public string Description { get; set; }

        public string EngUnit { get; set; }

        public double EngUnitMin { get; set; }

        public double EngUnitMax { get; set; }

        public string InterpolationType { get; set; }

        public string MessageOn { get; set; }

        public string MessageOff { get; set; }

        /// <summary>
        /// Gets or sets the tag's extended properties by name.
        /// </summary>
        public Dictionary<string, object> ExtendedProperties { get; set; }
    }
}
