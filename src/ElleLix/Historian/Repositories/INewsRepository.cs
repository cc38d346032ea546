namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The tenant's news stories and the caller's news settings.
    /// </summary>
    public interface INewsRepository
    {
        /// <summary>
        /// Gets the stories of the window and location, best score first.
        /// </summary>
        Task<RepositoryResponse<News>> GetAllNewsAsync(NewsQueryParameter query);

        Task<NewsResponse> UpsertNewsAsync(List<News> news);

        Task<NewsResponse> UpsertTimeZonesAsync(List<NewsTimeZone> timeZones);

        Task<NewsResponse> UpsertDrillsAsync(List<NewsDrill> drills);
    }
}
