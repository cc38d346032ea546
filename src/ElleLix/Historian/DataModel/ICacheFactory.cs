namespace ElleLix.Historian.DataModel
{
    /// <summary>
    /// Gives the shared caches.
    /// </summary>
    public interface ICacheFactory
    {
        ISkipTokenCache GetSkipTokenCache();
    }

    /// <summary>
    /// Keeps next-page tokens under an id, so a link carries the id only.
    /// </summary>
    public interface ISkipTokenCache
    {
        void StoreSkipToken(string id, string token);

        /// <summary>
        /// Gets the token stored under the id, or null.
        /// </summary>
        string RetrieveSkipToken(string id);

        void RemoveSkipToken(string id);
    }

    /// <summary>
    /// Gives the analytics services.
    /// </summary>
    public interface IAnalyticsFactory
    {
    }
}
