namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A source that sends a tenant's data.
    /// </summary>
    public class DataSource
    {
        /// <summary>
        /// The reserved source of the manufacturing execution system; clients may not change it.
        /// </summary>
        private const string MesDataSourceName = "$MES";

        public Guid DataSourceId { get; set; }

        public string DataSourceName { get; set; }

        public string TenantId { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// Gets or sets whether the source is deleted; it stays listed as such.
        /// </summary>
        public bool Deleted { get; set; }

        public DateTimeOffset? LastDataReceivedTime { get; set; }

        /// <summary>
        /// Gets or sets whether registering an existing name gives back that source.
        /// </summary>
        public bool ReuseDataSource { get; set; }

        /// <summary>
        /// Gets or sets whether a reused source gets a new secret key.
        /// </summary>
        public bool InvalidatePreviousSecretToken { get; set; }

        /// <summary>
        /// Gets or sets the properties given to the source's new tags, by upper-case name.
        /// </summary>
        public IDictionary<string, DataSourceExtendedProperty> DefaultTagExtendedProperties { get; set; } = new Dictionary<string, DataSourceExtendedProperty>();

        /// <summary>
        /// Gets or sets the source's own properties, by upper-case name.
        /// </summary>
        public IDictionary<string, DataSourceExtendedProperty> DataSourceExtendedProperties { get; set; } = new Dictionary<string, DataSourceExtendedProperty>();

        /// <summary>
        /// Refuses an update that names the reserved "$MES" source, by its key or in the body.
        /// </summary>
        public bool ValidateMesUpdateRequest(string key, out string error)
        {
            if (MesDataSourceName.Equals(key, StringComparison.OrdinalIgnoreCase)
                || MesDataSourceName.Equals(this.DataSourceName, StringComparison.OrdinalIgnoreCase))
            {
                error = "$MES is not a valid input.";
                return false;
            }

            error = null;
            return true;
        }
    }
}
