// Stand-in for the historian's document store: its OData filters over stored documents.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNet.OData;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Query;
    using Microsoft.OData.Edm;
    using Microsoft.OData.UriParser;

    /// <summary>
    /// Applies an OData $filter text to stored documents of a type.
    /// </summary>
    public static class ODataFilter
    {
        private static readonly ConcurrentDictionary<Type, IEdmModel> ModelsByType = new ConcurrentDictionary<Type, IEdmModel>();

        /// <summary>
        /// Gives the rows that the filter passes; all of them for an empty filter.
        /// </summary>
        public static IEnumerable<T> Apply<T>(IEnumerable<T> rows, string filter) where T : class
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return rows;
            }

            var model = ModelsByType.GetOrAdd(typeof(T), type =>
            {
                var builder = new ODataConventionModelBuilder();
                builder.AddComplexType(type);
                return builder.GetEdmModel();
            });
            var context = new ODataQueryContext(model, typeof(T), null);
            var parser = new ODataQueryOptionParser(model, model.FindDeclaredType(typeof(T).FullName), null, new Dictionary<string, string> { { "$filter", filter } });
            return new FilterQueryOption(filter, context, parser).ApplyTo(rows.AsQueryable(), new ODataQuerySettings()).Cast<T>();
        }
    }
}
