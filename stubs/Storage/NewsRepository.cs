// Stand-in for the historian's news store: a tenant's stories and its users' news settings.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public sealed class NewsRepository : INewsRepository
    {
        private readonly TenantStore store;
        private readonly string user;

        public NewsRepository(TenantStore store, IPrincipal principal)
        {
            this.store = store;
            this.user = principal.Identity.Name;
        }

        /// <summary>
        /// Gets the stories whose "datetime" is in the window, of the location when one is given,
        /// best score first.
        /// </summary>
        public Task<RepositoryResponse<News>> GetAllNewsAsync(NewsQueryParameter query)
        {
            lock (this.store)
            {
                return Task.FromResult(new RepositoryResponse<News>(this.store.News
                    .Select(AsRead)
                    .Where(n => n.Properties.TryGetValue("datetime", out var time) && TimeOf(time) is DateTimeOffset at
                        && at >= query.StartDateTime && at <= query.EndDateTime
                        && (query.Location == null || (n.Properties.TryGetValue("location", out var location) && string.Equals(location as string, query.Location, StringComparison.OrdinalIgnoreCase))))
                    .OrderByDescending(n => n.Score)));
            }
        }

        /// <summary>
        /// Stores the stories, replacing those of the same id, and gives them as stored.
        /// </summary>
        public Task<NewsResponse> UpsertNewsAsync(List<News> news)
        {
            lock (this.store)
            {
                this.store.News.RemoveAll(n => news.Any(s => s.Id == n.Id));
                this.store.News.AddRange(news);
                var response = NewsHelper.SuccessResponse;
                response.News = news.Select(AsRead).ToList();
                return Task.FromResult(response);
            }
        }

        /// <summary>
        /// Adds the time zones the caller does not have yet.
        /// </summary>
        public Task<NewsResponse> UpsertTimeZonesAsync(List<NewsTimeZone> timeZones)
        {
            lock (this.store)
            {
                var mine = this.Mine(this.store.NewsTimeZones);
                mine.AddRange(timeZones.Where(t => !mine.Any(m => string.Equals(m.Country, t.Country, StringComparison.OrdinalIgnoreCase) && string.Equals(m.City, t.City, StringComparison.OrdinalIgnoreCase))));
                return Task.FromResult(NewsHelper.SuccessResponse);
            }
        }

        /// <summary>
        /// Adds the stories the caller drilled into and had not yet.
        /// </summary>
        public Task<NewsResponse> UpsertDrillsAsync(List<NewsDrill> drills)
        {
            lock (this.store)
            {
                var mine = this.Mine(this.store.NewsDrills);
                mine.AddRange(drills.Where(d => !mine.Any(m => m.StoryID == d.StoryID)));
                return Task.FromResult(NewsHelper.SuccessResponse);
            }
        }

        /// <summary>
        /// Gives the story as the store reads it back: a list of strings or numbers stays a list,
        /// any other structure comes back as its JSON text.
        /// </summary>
        private static News AsRead(News news)
        {
            var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in news.Properties ?? new Dictionary<string, object>())
            {
                var token = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
                if (token is JValue value)
                {
                    properties[pair.Key] = value.Value;
                }
                else if (token is JArray array && array.All(i => i.Type == JTokenType.String))
                {
                    properties[pair.Key] = array.Select(i => (string)i).ToList();
                }
                else if (token is JArray numbers && numbers.All(i => i.Type == JTokenType.Integer || i.Type == JTokenType.Float))
                {
                    properties[pair.Key] = numbers.Select(i => (double)i).ToList();
                }
                else
                {
                    properties[pair.Key] = token.ToString(Formatting.None);
                }
            }

            return new News { Id = news.Id, Score = news.Score, Properties = properties };
        }

        private static DateTimeOffset? TimeOf(object value)
        {
            if (value is DateTime time)
            {
                return new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time);
            }

            return value is DateTimeOffset offset ? offset
                : DateTimeOffset.TryParse(value as string, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out offset) ? offset : (DateTimeOffset?)null;
        }

        private List<T> Mine<T>(Dictionary<string, List<T>> byUser)
        {
            if (!byUser.TryGetValue(this.user, out var mine))
            {
                byUser[this.user] = mine = new List<T>();
            }

            return mine;
        }
    }
}
