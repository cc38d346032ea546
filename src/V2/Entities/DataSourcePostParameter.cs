namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System.Collections.Generic;
    using ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// V2 Entity class for data source
    /// </summary>
    public class DataSourcePostParameter
    {
        /// <summary>
        /// Gets or sets the source provider's query syntax
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the data source name as the key
        /// </summary>
        public string DataSourceName { get; set; }

        /// <summary>
        /// Gets or sets the switch that indicates whether
        /// the tag metadata source is disabled.
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// Gets or sets default tag extended properties
        /// independent of query syntax
        /// </summary>
        public List<DataSourceExtendedProperty> DefaultTagExtendedProperties { get; set; }

        /// <summary>
        /// Gets or sets data source extended properties
        /// including the query syntax
        /// </summary>
        public List<DataSourceExtendedProperty> DataSourceExtendedProperties { get; set; }
    }
}
