namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;

    /// <summary>
    /// One page of a store's rows, with what the next page and the licence need.
    /// </summary>
    public class RepositoryResponse<T> : List<T>
    {
        public RepositoryResponse()
        {
        }

        public RepositoryResponse(IEnumerable<T> rows) : base(rows)
        {
        }

        /// <summary>
        /// Gets or sets the token of the next page; null on the last page.
        /// </summary>
        public string SkipToken { get; set; }

        /// <summary>
        /// Gets or sets whether the tenant reads beyond its licence.
        /// </summary>
        public bool LicenseViolation { get; set; }

        /// <summary>
        /// Gets or sets whether the store pages by time, so any page may have a next one.
        /// </summary>
        public bool EnableTimeBasedPagination { get; set; }
    }
}
