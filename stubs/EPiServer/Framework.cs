// Stand-in for the CMS framework services (EPiServer.Framework): localized strings read from
// settings and an object cache on top of IMemoryCache.
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Framework.Localization
{
    /// <summary>Looks a key such as /a/b/c up as the setting EPiServer:Localization:a:b:c.</summary>
    public class LocalizationService
    {
        private readonly IConfiguration _configuration;

        public LocalizationService(IConfiguration configuration) => _configuration = configuration;

        public virtual string GetString(string resourceKey, string fallback) =>
            _configuration["EPiServer:Localization:" + resourceKey.Trim('/').Replace('/', ':')] ?? fallback;
    }
}

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType
    {
        Undefined,
        Sliding,
        Absolute
    }

    public class CacheEvictionPolicy
    {
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType, IEnumerable<string>? cacheKeys = null, IEnumerable<string>? masterKeys = null)
        {
            Expiration = expiration;
            TimeoutType = timeoutType;
            CacheKeys = cacheKeys?.ToArray() ?? [];
            MasterKeys = masterKeys?.ToArray() ?? [];
        }

        public TimeSpan Expiration { get; }
        public CacheTimeoutType TimeoutType { get; }
        public IReadOnlyList<string> CacheKeys { get; }
        public IReadOnlyList<string> MasterKeys { get; }
    }

    public interface IObjectInstanceCache
    {
        object? Get(string key);
        void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
    }

    public sealed class MemoryObjectInstanceCache : IObjectInstanceCache
    {
        private readonly IMemoryCache _cache;

        public MemoryObjectInstanceCache(IMemoryCache cache) => _cache = cache;

        public object? Get(string key) => _cache.Get(key);

        public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
        {
            var options = new MemoryCacheEntryOptions();
            if (evictionPolicy.TimeoutType == CacheTimeoutType.Sliding)
                options.SlidingExpiration = evictionPolicy.Expiration;
            else
                options.AbsoluteExpirationRelativeToNow = evictionPolicy.Expiration;
            _cache.Set(key, value, options);
        }
    }
}
