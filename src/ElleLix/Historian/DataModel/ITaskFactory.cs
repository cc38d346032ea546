namespace ElleLix.Historian.DataModel
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Tasks.DataSource;

    /// <summary>
    /// Gives the caller's tenant; null when there is none.
    /// </summary>
    public delegate Tenant TenantResolver(IPrincipal user);

    /// <summary>
    /// Gives the caller's tenant; null when there is none.
    /// </summary>
    public delegate Task<Tenant> AsyncTenantResolver(IPrincipal user);

    /// <summary>
    /// Provisioning tasks of the tenants.
    /// </summary>
    public interface ITaskFactory
    {
        Tenant GetTenant(IPrincipal user);

        Task<Tenant> GetTenantAsync(IPrincipal user);

        /// <summary>
        /// Gives the task that registers or updates the data source in the caller's tenant.
        /// </summary>
        Task<IRegisterDataSourceTask> GetRegisterDataSourceTaskAsync(IPrincipal user, DataSource dataSource);

        /// <summary>
        /// Gives the task that deletes the data source of that name in the caller's tenant.
        /// </summary>
        Task<IDeleteDataSourceTask> GetDeleteDataSourceTaskAsync(IPrincipal user, string key);
    }
}
