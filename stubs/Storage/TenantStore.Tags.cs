// Stand-in for the historian's document store: a tenant's tag groups and tag property definitions.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Collections.Generic;
    using ElleLix.Historian.Models;

    public sealed partial class TenantStore
    {
        public List<TagGroup> TagGroups { get; set; } = new List<TagGroup>();

        /// <summary>
        /// Gets or sets the tenant's extended properties: name, type, read-only and search flags.
        /// </summary>
        public List<TagExtendedProperty> TagProperties { get; set; } = new List<TagExtendedProperty>();
    }
}
