namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System.Collections.Generic;
    using ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// Parameter entity for ApplyTagExtendedProperty
    /// </summary>
    public class TagPostParameter 
    {
        /// <summary>
        /// Gets or sets the R query parameter.
        /// </summary>
        public TagMetadataQueryParameter Query
        {
            // Query and Delete are separate queries of the same type, so one post can select tags
            // to update and tags to delete.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the extended property list.
        /// </summary>
        public IEnumerable<PostTagExtendedProperty> Properties
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the delete query.
        /// </summary>
        public TagMetadataQueryParameter Delete
        {
            get;
            set;
        }
    }
}
