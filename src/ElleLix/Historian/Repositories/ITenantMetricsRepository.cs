namespace ElleLix.Historian.Repositories
{
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// Counts of the caller's tenant.
    /// </summary>
    public interface ITenantMetricsRepository
    {
        Task<NamespaceMetrics> GetTenantMetricsByNamespaceAsync();
    }
}
