using System;
using System.Runtime.Caching;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// Every instance shares MemoryCache.Default, so an item set through one instance is visible to
    /// all others in the process.
    /// </summary>
    internal class CacheHelper
    {
        private static readonly ObjectCache cache = MemoryCache.Default;

        CacheItemPolicy policy;


        /// <summary>
        /// Adds an item to the user cache.
        /// </summary>
        /// <param name="CacheKeyName">Username</param>
        /// <param name="CacheItem">The item to cache</param>
        public void AddToUserCache( string CacheKeyName, Object CacheItem )
        {
            // This method will:
            // a) create a policy with new data, 
            // b) add the policy to the cache item, 
            // c) finally add the item to the cache by calling set().

            double expirySeconds = Settings.GetCacheExpirationSeconds();

            // Expiry is absolute and counted from this Set, not from the last read. Setting the
            // same key again replaces the item and restarts the window. For example, 300 seconds
            // removes the record 5 minutes after the last add.
            policy = new CacheItemPolicy
            {
                Priority = CacheItemPriority.Default,
                AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( expirySeconds )
            };

            //add our cacheitem policy contents to the cache...
            cache.Set( CacheKeyName, CacheItem, policy );
        }

        /// <summary>
        /// Checks if the user record is in cache.
        /// </summary>
        /// <param name="CacheKeyName">Username</param>
        /// <returns>true if the user record is in cache, false otherwise.</returns>
        public bool UserRecordIsCached( string CacheKeyName )
        {
            // Returns false once the absolute expiry has passed.
            return cache.Contains( CacheKeyName );
        }

        private Object GetUserCachedItem( string CacheKeyName )
        {
            return cache[CacheKeyName];
        }
    }
}
