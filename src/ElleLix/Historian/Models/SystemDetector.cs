namespace ElleLix.Historian.Models
{
    /// <summary>
    /// A relation between two tags that the system detector found, with its score.
    /// </summary>
    public class SystemDetector
    {
        public string FQN { get; set; }

        public string RelatedFQN { get; set; }

        public double Score { get; set; }

        /// <summary>
        /// Gets or sets the kind of record, "TagRelation".
        /// </summary>
        public string Type { get; set; }
    }
}
