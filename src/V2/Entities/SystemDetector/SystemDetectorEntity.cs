using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities.SystemDetector
{
    /// <summary>
    /// The class of a system detector source
    /// </summary>
    public class SystemDetectorEntity
    {
        /// <summary>
        /// Gets or sets the FQN for the system detector
        /// </summary>
        public string FQN { get; set; }

        /// <summary>
        /// Gets or sets the FQN for the related system detector
        /// </summary>
        public string RelatedFQN { get; set; }

        /// <summary>
        /// Gets or sets the score suggestion of the relationship
        /// between the system detector and the related signal.
        /// </summary>
        public double Score { get; set; }
    }

    /// <summary>
    /// POST payload for any system detectors
    /// </summary>
    public class SystemDetectorPostPayload
    {
        /// <summary>
        /// POST payload collection of a system detector
        /// </summary>
        public System.Collections.Generic.List<SystemDetectorEntity> Value { get; set; }
    }
}
