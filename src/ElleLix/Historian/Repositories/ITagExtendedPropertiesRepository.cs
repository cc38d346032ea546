namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading;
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

        /// <summary>
        /// Gets a page of the properties that the tags hold, ordered by FQN and name: those that
        /// an OData filter picks, from the skip token on, less skip, at most take.
        /// </summary>
        Task<RepositoryResponse<TagExtendedProperty>> GetAllTagExtendedPropertiesAsync(CancellationToken cancellationToken, string filter, string customFilter, string skipToken, int take, int skip, bool ignoreDisabledTag);

        /// <summary>
        /// Gets the property of that name that the tag holds, or null.
        /// </summary>
        Task<TagExtendedProperty> GetTagExtendedPropertyByNameAsync(string fullyQualifiedName, string propertyName, bool ignoreDisabledTag);

        /// <summary>
        /// Sets properties that the tags already hold.
        /// </summary>
        Task<TagExtendedPropertyResponse> UpdateTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties);

        /// <summary>
        /// Removes the properties from their tags.
        /// </summary>
        Task<TagExtendedPropertyResponse> DeleteTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties);
    }
}
