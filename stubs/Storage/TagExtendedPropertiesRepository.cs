// Stand-in for the historian's document store: the extended properties of a tenant's tags.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class TagExtendedPropertiesRepository : ITagExtendedPropertiesRepository
    {
        private readonly TenantStore store;

        public TagExtendedPropertiesRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Sets each property on its tag, to its Value when it has one, else to its Text; a name
        /// new to the tenant becomes a property of the given type, and given search flags are kept
        /// with the property. A missing tag fails with 404; a read-only property, or a type other
        /// than the property's, with 400. The others are set all the same.
        /// </summary>
        public Task<TagExtendedPropertyResponse> AddTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties)
        {
            var failed = new List<TagExtendedPropertyResult>();
            var count = 0;
            lock (this.store)
            {
                foreach (var property in properties)
                {
                    count++;
                    var tag = this.store.Tags.FirstOrDefault(t => t.FQN.Equals(property.FullyQualifiedName, StringComparison.OrdinalIgnoreCase));
                    var definition = this.Definitions().FirstOrDefault(d => d.PropertyName.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase));
                    var error = tag == null ? "Tag " + property.FullyQualifiedName + " not found"
                        : definition != null && definition.ReadOnly ? "Property " + definition.PropertyName + " is read-only"
                        : definition != null && property.Type != null && !property.Type.Equals(definition.Type, StringComparison.OrdinalIgnoreCase) ? "Property " + definition.PropertyName + " is of type " + definition.Type
                        : null;
                    if (error != null)
                    {
                        failed.Add(new TagExtendedPropertyResult { Key = property.FullyQualifiedName, StatusCode = tag == null ? HttpStatusCode.NotFound : HttpStatusCode.BadRequest, ErrorMessage = error });
                        continue;
                    }

                    definition = this.store.TagProperties.FirstOrDefault(d => d.PropertyName.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase));
                    if (definition == null)
                    {
                        definition = new TagExtendedProperty { PropertyName = property.PropertyName, Type = property.Type ?? (property.Value.HasValue ? "Double" : "String") };
                        this.store.TagProperties.Add(definition);
                    }

                    definition.Searchable = property.Searchable ?? definition.Searchable;
                    definition.SubstringSearchable = property.SubstringSearchable ?? definition.SubstringSearchable;
                    definition.Facetable = property.Facetable ?? definition.Facetable;
                    tag.ExtendedProperties = tag.ExtendedProperties ?? new Dictionary<string, object>();
                    tag.ExtendedProperties[definition.PropertyName] = property.Value.HasValue ? (object)property.Value.Value : property.Text;
                }
            }

            var status = failed.Count == 0 ? TagExtendedPropertyStatus.Success : failed.Count == count ? TagExtendedPropertyStatus.Failure : TagExtendedPropertyStatus.PartialFailure;
            return Task.FromResult(new TagExtendedPropertyResponse
            {
                OperationStatus = status,
                StatusCode = status == TagExtendedPropertyStatus.Success ? HttpStatusCode.OK : status == TagExtendedPropertyStatus.Failure ? HttpStatusCode.BadRequest : (HttpStatusCode)207,
                ErrorMessage = failed.Count == 0 ? null : failed.Count + " of " + count + " properties were not set",
                FailedResults = failed
            });
        }

        /// <summary>
        /// Gets the tenant's properties: those defined, and those its tags hold, by name.
        /// </summary>
        public Task<IEnumerable<TagExtendedProperty>> GetTenantTagExtendedPropertiesAsync()
        {
            lock (this.store)
            {
                return Task.FromResult<IEnumerable<TagExtendedProperty>>(this.Definitions().OrderBy(d => d.PropertyName, StringComparer.OrdinalIgnoreCase).ToList());
            }
        }

        private IEnumerable<TagExtendedProperty> Definitions()
        {
            var held = this.store.Tags
                .SelectMany(t => t.ExtendedProperties ?? new Dictionary<string, object>())
                .Where(p => !this.store.TagProperties.Any(d => d.PropertyName.Equals(p.Key, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new TagExtendedProperty { PropertyName = g.Key, Type = g.First().Value is string ? "String" : g.First().Value is bool ? "Boolean" : "Double" });
            return this.store.TagProperties.Concat(held);
        }
    }
}
