namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The search index over the tenant's documents.
    /// </summary>
    public interface ISearchServiceRepository
    {
        /// <summary>
        /// Gets a page of the documents that match the query, best first.
        /// </summary>
        Task<RepositoryResponse<TagSearch>> GetSearchDocuments(TagSearchQueryParameters query);

        /// <summary>
        /// Gets the field values of the documents that match the query, with their counts.
        /// </summary>
        Task<IEnumerable<TagSuggest>> GetSuggestDocuments(TagSuggestQueryParameters query);
    }
}
