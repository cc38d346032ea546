namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System.Collections.Generic;
    using ElleLix.Historian.Models;

    /// <summary>
    /// ODataV2 version to TagFilterParameter used to filter for
    /// systemTag in particular and user tags in general
    /// </summary>
    public class TagFilterParameter 
    {
        /// <summary>
        /// Gets or sets properties in the filter.
        /// Key: property name.
        /// Value: property values.
        /// </summary>
        public Dictionary<string, object> Properties
        {
            // Values are typed as object, so a key may carry a single value or a collection.
            get;
            set;
        }
    }
}
