namespace ElleLix.Historian.Tasks.DataSource
{
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// Deletes a data source of the caller's tenant.
    /// </summary>
    public interface IDeleteDataSourceTask
    {
        /// <summary>
        /// Gets the caller's tenant, or null.
        /// </summary>
        Tenant Tenant { get; }

        Task<DeleteDataSourceResult> ExecuteAsync();
    }
}
