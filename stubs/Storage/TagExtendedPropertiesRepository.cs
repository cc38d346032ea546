// Stand-in for the historian's document store: the extended properties of a tenant's tags.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;
    using Entities = ElleLix.Historian.ODataV2.V2.Entities;

    public sealed class TagExtendedPropertiesRepository : ITagExtendedPropertiesRepository
    {
        private readonly TenantStore store;

        public TagExtendedPropertiesRepository(TenantStore store)
        {
            this.store = store;
        }

        public Task<TagExtendedPropertyResponse> AddTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties)
        {
            return this.Set(properties, false);
        }

        /// <summary>
        /// Sets properties as Add does; one that the tag does not hold yet fails with 404.
        /// </summary>
        public Task<TagExtendedPropertyResponse> UpdateTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties)
        {
            return this.Set(properties, true);
        }

        /// <summary>
        /// Removes each property from its tag; one that the tag does not hold fails with 404.
        /// </summary>
        public Task<TagExtendedPropertyResponse> DeleteTagExtendedPropertiesAsync(IEnumerable<TagExtendedProperty> properties)
        {
            var failed = new List<TagExtendedPropertyResult>();
            var count = 0;
            lock (this.store)
            {
                foreach (var property in properties)
                {
                    count++;
                    var tag = this.store.Tags.FirstOrDefault(t => t.FQN.Equals(property.FullyQualifiedName, StringComparison.OrdinalIgnoreCase));
                    var name = tag == null ? null : HeldName(tag, property.PropertyName);
                    if (name == null)
                    {
                        failed.Add(new TagExtendedPropertyResult { Key = property.FullyQualifiedName, StatusCode = HttpStatusCode.NotFound, ErrorMessage = "Tag " + property.FullyQualifiedName + " has no property " + property.PropertyName });
                        continue;
                    }

                    tag.ExtendedProperties.Remove(name);
                }
            }

            return Task.FromResult(Response(failed, count));
        }

        /// <summary>
        /// Filters the properties in the API's terms (FQN, PropertyName, Text, Value, Type). The
        /// skip token is the offset of the page; it comes back while rows remain. This store has
        /// no disabled tags and no filter of its own beside the OData one, so the custom filter
        /// is not read.
        /// </summary>
        public Task<RepositoryResponse<TagExtendedProperty>> GetAllTagExtendedPropertiesAsync(CancellationToken cancellationToken, string filter, string customFilter, string skipToken, int take, int skip, bool ignoreDisabledTag)
        {
            var offset = skipToken == null ? 0 : int.Parse(skipToken, CultureInfo.InvariantCulture);
            lock (this.store)
            {
                var definitions = this.Definitions().ToList();
                var rows = this.store.Tags
                    .OrderBy(t => t.FQN, StringComparer.Ordinal)
                    .SelectMany(t => (t.ExtendedProperties ?? new Dictionary<string, object>()).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => ToModel(t, p.Key, definitions)))
                    .Select(Entities.TagExtendedProperty.FromModel)
                    .ToList();
                var picked = ODataFilter.Apply(rows, filter).Skip(offset + skip).ToList();
                return Task.FromResult(new RepositoryResponse<TagExtendedProperty>(picked.Take(take).Select(Entities.TagExtendedProperty.ToModel))
                {
                    SkipToken = picked.Count > take ? (offset + skip + take).ToString(CultureInfo.InvariantCulture) : null
                });
            }
        }

        public Task<TagExtendedProperty> GetTagExtendedPropertyByNameAsync(string fullyQualifiedName, string propertyName, bool ignoreDisabledTag)
        {
            lock (this.store)
            {
                var tag = this.store.Tags.FirstOrDefault(t => t.FQN.Equals(fullyQualifiedName, StringComparison.OrdinalIgnoreCase));
                var name = tag == null ? null : HeldName(tag, propertyName);
                return Task.FromResult(name == null ? null : ToModel(tag, name, this.Definitions()));
            }
        }

        /// <summary>
        /// Sets each property on its tag, to its Value when it has one, else to its Text; a name
        /// new to the tenant becomes a property of the given type, and given search flags are kept
        /// with the property. A missing tag fails with 404; a read-only property, or a type other
        /// than the property's, with 400. The others are set all the same.
        /// </summary>
        private Task<TagExtendedPropertyResponse> Set(IEnumerable<TagExtendedProperty> properties, bool update)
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
                    var missing = tag == null || (update && HeldName(tag, property.PropertyName) == null);
                    var error = tag == null ? "Tag " + property.FullyQualifiedName + " not found"
                        : missing ? "Tag " + tag.FQN + " has no property " + property.PropertyName
                        : definition != null && definition.ReadOnly ? "Property " + definition.PropertyName + " is read-only"
                        : definition != null && property.Type != null && !property.Type.Equals(definition.Type, StringComparison.OrdinalIgnoreCase) ? "Property " + definition.PropertyName + " is of type " + definition.Type
                        : null;
                    if (error != null)
                    {
                        failed.Add(new TagExtendedPropertyResult { Key = property.FullyQualifiedName, StatusCode = missing ? HttpStatusCode.NotFound : HttpStatusCode.BadRequest, ErrorMessage = error });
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

            return Task.FromResult(Response(failed, count));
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

        private static TagExtendedPropertyResponse Response(List<TagExtendedPropertyResult> failed, int count)
        {
            var status = failed.Count == 0 ? TagExtendedPropertyStatus.Success : failed.Count == count ? TagExtendedPropertyStatus.Failure : TagExtendedPropertyStatus.PartialFailure;
            return new TagExtendedPropertyResponse
            {
                OperationStatus = status,
                StatusCode = status == TagExtendedPropertyStatus.Success ? HttpStatusCode.OK : status == TagExtendedPropertyStatus.Failure ? HttpStatusCode.BadRequest : (HttpStatusCode)207,
                ErrorMessage = failed.Count == 0 ? null : failed.Count + " of " + count + " properties failed",
                FailedResults = failed
            };
        }

        /// <summary>
        /// Gives the tag's own spelling of a property name that it holds, or null.
        /// </summary>
        private static string HeldName(Tag tag, string propertyName)
        {
            return tag.ExtendedProperties?.Keys.FirstOrDefault(k => k.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives a property that the tag holds: a number as its Value, anything else as its Text.
        /// </summary>
        private static TagExtendedProperty ToModel(Tag tag, string name, IEnumerable<TagExtendedProperty> definitions)
        {
            var value = tag.ExtendedProperties[name];
            var number = value is IConvertible && !(value is string) && !(value is bool) && !(value is DateTime) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : (double?)null;
            var text = value is bool flag ? (flag ? "true" : "false") : value is DateTime time ? time.ToString("o", CultureInfo.InvariantCulture) : value as string;
            var definition = definitions.FirstOrDefault(d => d.PropertyName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return new TagExtendedProperty { FullyQualifiedName = tag.FQN, PropertyName = name, Value = number, Text = text, Type = definition?.Type };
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
