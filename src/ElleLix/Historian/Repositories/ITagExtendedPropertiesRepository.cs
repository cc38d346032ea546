namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The extended properties of the tenant's tags.
    /// </summary>
    public interface ITagExtendedPropertiesRepository
    {
        /// <summary>
        /// Adds or replaces the properties on their tags.
        /// </summary>
        Task<TagExtendedPropertyResponse> AddTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties);

        /// <summary>
        /// Gets the tenant's property definitions: name, type and read-only flag.
        /// </summary>
        Task<IEnumerable<TagExtendedProperty>> GetTenantTagExtendedPropertiesAsync();
    }
}
