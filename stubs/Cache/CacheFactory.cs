// Stand-in for the shared cache: next-page tokens in memory.
namespace ElleLix.Historian.Stubs.Cache
{
    using System.Collections.Concurrent;
    using ElleLix.Historian.DataModel;

    public sealed class CacheFactory : ICacheFactory
    {
        private readonly SkipTokenCache skipTokens = new SkipTokenCache();

        public ISkipTokenCache GetSkipTokenCache()
        {
            return this.skipTokens;
        }

        private sealed class SkipTokenCache : ISkipTokenCache
        {
            private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

            public void StoreSkipToken(string id, string token)
            {
                this.tokens[id] = token;
            }

            public string RetrieveSkipToken(string id)
            {
                return id != null && this.tokens.TryGetValue(id, out var token) ? token : null;
            }

            public void RemoveSkipToken(string id)
            {
                if (id != null)
                {
                    this.tokens.TryRemove(id, out _);
                }
            }
        }
    }
}
