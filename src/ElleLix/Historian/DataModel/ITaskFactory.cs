namespace ElleLix.Historian.DataModel
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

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
    }
}
