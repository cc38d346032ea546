namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's data sources.
    /// </summary>
    public interface IDataSourceRepository
    {
        /// <summary>
        /// Gets the sources that are not deleted, by name, after the skip token's name.
        /// </summary>
        IEnumerable<DataSource> GetAll(string filter, string skipToken);

        /// <summary>
        /// Gets the sources, deleted ones included, by name, after the skip token's name.
        /// </summary>
        IEnumerable<DataSource> GetAllWithDeleted(string filter, string skipToken);

        /// <summary>
        /// Gets the source of that name, or null.
        /// </summary>
        Task<DataSource> GetDataSourceByNameAsync(string name);
    }
}
