// Stand-in for the historian's search index: the tenant's tags as searchable documents.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    /// <summary>
    /// Each tag is a document of Type "Tag" with the fields FQN, TagName, Description, EngUnit,
    /// Source, TagType and its extended properties. A field matches q when it holds it in any
    /// case; a document ranks by its matching fields: 3 for the whole field, 2 for its start, 1
    /// elsewhere. An empty q or "*" matches every document that has fields to search, with rank 1.
    /// </summary>
    public sealed class SearchServiceRepository : ISearchServiceRepository
    {
        /// <summary>
        /// The fields that each type of search looks in; DDESTRING and the EVENT types look for
        /// documents this index does not hold.
        /// </summary>
        private static readonly Dictionary<string, string[]> FieldsByType = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "TAG", new[] { "TagName", "Description" } },
            { "TAGFQN", new[] { "FQN" } },
            { "TAGDEV", new[] { "Source" } },
            { "TAGDESC", new[] { "Description" } },
            { "TAGEUDESC", new[] { "EngUnit" } },
            { "DDESTRING", new string[0] },
            { "EVENTMSG", new string[0] },
            { "EVENTTIME", new string[0] },
            { "EVENTTYPE", new string[0] }
        };

        private readonly TenantStore store;

        public SearchServiceRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Searches the fields of the type (all of them without a type), keeps the documents whose
        /// KeyFieldName holds KeyValue, best first, then by FQN. The skip token is the offset of
        /// the page, or the FQN of the last document of the previous page.
        /// </summary>
        public Task<RepositoryResponse<TagSearch>> GetSearchDocuments(TagSearchQueryParameters query)
        {
            string[] fields = null;
            if (query.Type != null && !FieldsByType.TryGetValue(query.Type, out fields))
            {
                fields = new string[0];
            }

            var found = this.Documents()
                .Where(d => query.KeyFieldName == null || (d.TryGetValue(query.KeyFieldName, out var value) && string.Equals(Text(value), query.KeyValue, StringComparison.OrdinalIgnoreCase)))
                .Select(d => new { Document = d, Rank = Rank(d, fields ?? d.Keys.ToArray(), query.Query) })
                .Where(r => r.Rank > 0)
                .OrderByDescending(r => r.Rank)
                .ThenBy(r => (string)r.Document["FQN"], StringComparer.Ordinal)
                .ToList();
            var start = 0;
            if (query.SkipToken != null)
            {
                var after = found.FindIndex(r => (string)r.Document["FQN"] == query.SkipToken);
                start = after >= 0 ? after + 1 : int.Parse(query.SkipToken, CultureInfo.InvariantCulture);
            }

            var page = found.Skip(start).Take(query.Top).Select(r => new TagSearch
            {
                FQN = (string)r.Document["FQN"],
                Name = (string)r.Document["TagName"],
                SearchRanking = r.Rank,
                ExtendedProperties = r.Document.Where(p => p.Key != "FQN" && p.Key != "TagName" && p.Value != null).ToDictionary(p => p.Key, p => p.Value)
            });
            return Task.FromResult(new RepositoryResponse<TagSearch>(page)
            {
                SkipToken = start + query.Top < found.Count ? (start + query.Top).ToString(CultureInfo.InvariantCulture) : null
            });
        }

        /// <summary>
        /// Groups the documents that match q in the search fields (all of them without) by the
        /// values of their facets: FQN, Source, TagType, EngUnit and the facetable extended
        /// properties, or only the search fields among them. A value that matches q itself ranks
        /// higher; the search summary adds the count of the documents of each Type.
        /// </summary>
        public Task<IEnumerable<TagSuggest>> GetSuggestDocuments(TagSuggestQueryParameters query)
        {
            var searchFields = query.SearchFields?.ToArray();
            var documents = this.Documents();
            var matches = documents.Where(d => Rank(d, searchFields ?? d.Keys.ToArray(), query.Query) > 0).ToList();
            var facets = new[] { "FQN", "Source", "TagType", "EngUnit" }
                .Concat(this.store.TagProperties.Where(p => p.Facetable == true).Select(p => p.PropertyName))
                .Where(f => searchFields == null || searchFields.Contains(f, StringComparer.OrdinalIgnoreCase));
            var suggestions = facets
                .SelectMany(f => matches.Where(d => d.ContainsKey(f) && d[f] != null).GroupBy(d => Text(d[f]), StringComparer.OrdinalIgnoreCase).Select(g => new TagSuggest
                {
                    FieldName = f,
                    Value = g.Key,
                    Count = g.Count(),
                    SearchRanking = Rank(g.Key, query.Query) + (double)g.Count() / matches.Count,
                    ExtendedProperties = new Dictionary<string, object> { { "Type", "Tag" } }
                }));
            if (query.IncludeSearchSummary && matches.Count > 0)
            {
                suggestions = suggestions.Append(new TagSuggest { FieldName = "Type", Value = "Tag", Count = matches.Count, SearchRanking = 1, ExtendedProperties = new Dictionary<string, object> { { "Type", "Tag" } } });
            }

            return Task.FromResult<IEnumerable<TagSuggest>>(suggestions.OrderByDescending(s => s.SearchRanking).ThenBy(s => s.FieldName).ThenBy(s => s.Value).Take(query.Top).ToList());
        }

        /// <summary>
        /// Gives the tenant's tags as documents, their names in any case.
        /// </summary>
        private List<Dictionary<string, object>> Documents()
        {
            lock (this.store)
            {
                return this.store.Tags.Select(t =>
                {
                    var document = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "FQN", t.FQN }, { "TagName", t.TagName }, { "Description", t.Description }, { "EngUnit", t.EngUnit },
                        { "Source", t.Source }, { "TagType", t.TagType }, { "Type", "Tag" }
                    };
                    foreach (var property in t.ExtendedProperties ?? new Dictionary<string, object>())
                    {
                        document[property.Key] = property.Value;
                    }

                    return document;
                }).ToList();
            }
        }

        private static int Rank(IDictionary<string, object> document, string[] fields, string q)
        {
            return fields.Length == 0 ? 0
                : string.IsNullOrWhiteSpace(q) || q.Trim() == "*" ? 1
                : fields.Sum(f => document.TryGetValue(f, out var value) && value != null && f != "Type" ? Rank(Text(value), q) : 0);
        }

        private static int Rank(string value, string q)
        {
            if (string.IsNullOrWhiteSpace(q) || q.Trim() == "*")
            {
                return 1;
            }

            q = q.Trim();
            return value.Equals(q, StringComparison.OrdinalIgnoreCase) ? 3
                : value.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 2
                : value.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
        }

        private static string Text(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
