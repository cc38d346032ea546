namespace ElleLix.Historian.DataModel
{
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Repositories;

    /// <summary>
    /// Gives the stores of the caller's tenant; null when the caller has no access to one.
    /// </summary>
    public interface IRepositoryFactory
    {
        Task<ITenantMetricsRepository> GetTenantMetricsRepositoryAsync(IPrincipal user);

        Task<ITagRepository> GetTagRepositoryAsync(IPrincipal user);

        Task<IProcessValueRepository> GetProcessValueRepositoryAsync(IPrincipal user);

        Task<IDataSourceRepository> GetDataSourceRepositoryAsync(IPrincipal user);

        Task<ICommentRepository> GetCommentRepositoryAsync(IPrincipal user);

        Task<IContentRepository> GetContentRepositoryAsync(IPrincipal user);

        Task<INewsRepository> GetNewsRepositoryAsync(IPrincipal user);

        Task<IChartClickEventRepository> GetChartClickEventRepositoryAsync(IPrincipal user);

        Task<ISummaryRepository> GetSummaryRepositoryAsync(IPrincipal user);

        Task<ITagGroupRepository> GetTagGroupRepositoryAsync(IPrincipal user);

        Task<ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepositoryAsync(IPrincipal user);

        Task<IAnalogSummaryRepository> GetAnalogSummaryRepositoryAsync(IPrincipal user);

        Task<IStateSummaryRepository> GetStateSummaryRepositoryAsync(IPrincipal user);

        /// <summary>
        /// Gives the alarm event summaries; the caller is named to each read.
        /// </summary>
        Task<IEventSummaryRepository> GetEventSummaryRepositoryAsync();

        Task<ISearchServiceRepository> GetSearchServiceRepositoryAsync(IPrincipal user);

        Task<ISystemDetectorRepository> GetSystemDetectorRepositoryAsync(IPrincipal user);

        /// <summary>
        /// Gives the system parameters of the historian that the request came in on; port is -1
        /// for the scheme's default port.
        /// </summary>
        Task<ISystemParameterRepository> GetSystemParameterRepositoryAsync(IPrincipal user, int port);
    }
}
