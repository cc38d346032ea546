namespace ElleLix.Historian.Tasks.DataSource
{
    using System.Threading.Tasks;
    using DataSourceModel = ElleLix.Historian.Models.DataSource;

    /// <summary>
    /// Registers a data source of the caller's tenant, or updates one.
    /// </summary>
    public interface IRegisterDataSourceTask
    {
        /// <summary>
        /// Registers the task's source: a new id and secret key, or the existing source when it
        /// is to be reused.
        /// </summary>
        Task<RegisterDataSourceResult> ExecuteAsync();

        /// <summary>
        /// Updates the source of that name from the model.
        /// </summary>
        Task<RegisterDataSourceResult> UpdateAsync(string key, DataSourceModel dataSource);
    }
}
