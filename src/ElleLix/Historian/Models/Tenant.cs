namespace ElleLix.Historian.Models
{
    /// <summary>
    /// A tenant of the historian.
    /// </summary>
    public class Tenant
    {
        public string TenantId { get; set; }

        public string TenantName { get; set; }

        /// <summary>
        /// Gets or sets the tenant's group; below 0 while its setup is not complete.
        /// </summary>
        public int TenantGroupId { get; set; }

        public bool Disabled { get; set; }

        public string StorageApiEndpoint { get; set; }
    }
}
