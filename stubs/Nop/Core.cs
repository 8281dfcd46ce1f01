// Stand-in for nopCommerce: the Nop.Core types the plug-in uses (entities base, paging, caching, events, engine access).
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public interface IStoreContext
    {
        Task<Domain.Stores.Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>
    /// Unlike nopCommerce's IPagedList, this stub has no TotalPages, HasPreviousPage or
    /// HasNextPage.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        /// <param name="source">All items, or only the page's items when totalCount is given</param>
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            PageIndex = pageIndex;
            PageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            AddRange(totalCount.HasValue ? source : source.Skip(pageIndex * PageSize).Take(PageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        /// <summary>
        /// Entries here never expire and stay until RemoveAsync, whereas nopCommerce's cache
        /// manager keeps each key only for its cache time.
        /// </summary>
        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var value))
                return (T)value;

            var result = await acquire();
            _items[key.Key] = result;
            return result;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(string.Format(cacheKey.Key, cacheKeyParameters), out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityUpdatedEvent<T> where T : BaseEntity
    {
        public EntityUpdatedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; set; }
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }
}
