/*
 * Chooses a buffer size by file size from two JSON-loaded tables, one used when caching is on and
 * one when it is off. Keys are minimum file sizes in ascending order and values are buffer sizes.
 * UseCache is not serialized, so it stays false unless set after loading or passed to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace IBusinessLogic.Entities.BufferSize
{
    [Serializable]
    public class BufferSizeRules
    {
        [JsonProperty("cache")]
        public SortedDictionary<long, int> CacheRules;

        [JsonProperty("no_cache")]
        public SortedDictionary<long, int> NoCacheRules;

        [JsonIgnore]
        public bool UseCache { set; get; }

        public BufferSizeRules()
        {
            CacheRules = new SortedDictionary<long, int>();
            NoCacheRules = new SortedDictionary<long, int>();
        }

        public BufferSizeRules(bool useCache) : this()
        {
            UseCache = useCache;
        }

        /// <summary>
        /// Takes the rule with the largest key not above fileSize. With rules {1024: 65536,
        /// 1048576: 1048576}, a size of 2000 gives 65536. A size of 100 matches no key, so it falls
        /// back to the first (smallest) rule and also gives 65536. An empty table returns the fixed
        /// default of 16 MiB for cache or 32 MiB for no cache.
        /// </summary>
        public int GetOptimalBufferSize(long fileSize)
        {
            if (UseCache)
            {
                if (CacheRules.Count == 0)
                {
                    return 0x1000000; //default when nothing can be loaded;
                }

                KeyValuePair<long, int> cacheRule = CacheRules.Where(kvp => kvp.Key <= fileSize).LastOrDefault();
                if (!cacheRule.Equals(default(KeyValuePair<long, int>)))
                    return cacheRule.Value;

                cacheRule = CacheRules.First();
                return cacheRule.Value;
            }

            if (NoCacheRules.Count == 0)
            {
                return 0x02000000; //default when nothing can be loaded;
            }

            KeyValuePair<long, int> noCacheRule = NoCacheRules.Where(kvp => kvp.Key <= fileSize).LastOrDefault();
            if (!noCacheRule.Equals(default(KeyValuePair<long, int>)))
                return noCacheRule.Value;

            noCacheRule = NoCacheRules.First();
            return noCacheRule.Value;
        }
    }
}
