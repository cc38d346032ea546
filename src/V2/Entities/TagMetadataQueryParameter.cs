namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Linq.Expressions;
    using System.Net.Http;
    using ElleLix.Historian.OData.V1.Entities;
    using Microsoft.AspNet.OData;
    using Models = ElleLix.Historian.Models;
    using V1Entities = ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// Parameters used for query the tag Metadata
    /// </summary>
    public class TagMetadataQueryParameter : V1Entities.BaseDataQueryParameter
    {
        /// <summary>
        /// Gets or sets the  Fully Qualified Name of the tag.
        /// Applied only to the FQN query - filter the results.
        /// </summary>
        public IEnumerable<string> FQN
        {
            // FQN holds several names, so one query may target many tags at once.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the  tag id list.
        /// </summary>
        public IEnumerable<string> TagId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets all versions or latest version.
        /// </summary>
        public bool AllVersions
        {
            // AllVersions defaults to false, so only the latest version is asked for unless a
            // caller sets it.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the filters for tags.
        /// </summary>
        public IEnumerable<TagFilterParameter> FilterParameters
        {
            // Each filter entry carries its own property dictionary.
            get;
            set;
        }
    }
}
