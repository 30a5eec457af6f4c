/*
 * Singleton over the process-wide MemoryCache.Default that keeps one list of elements per
 * transaction id. AddOrUpdateElement appends an element and returns the new list length, which
 * serves as a 1-based lookup id. GetElement turns that id back into a list index. A transaction's
 * list expires after five minutes without access, and RemoveElement runs an optional callback
 * before dropping the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using CalbeFen;
using static CalbeFen.Logger;

namespace ZalsaNor
{
    public class ElementLookupCacheV2
    {
        private static object _lock = new object();
        private static ElementLookupCacheV2 _instance;
        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so transaction ids share its key
        /// space with any other user of the default cache.
        /// </summary>
        private ObjectCache _cache = MemoryCache.Default;

        private ElementLookupCacheV2()
        {
        }

        public static ElementLookupCacheV2 Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance = new ElementLookupCacheV2();
                    }

                    return _instance;
                }
                else
                {
                    return _instance;
                }
            }
        }

        public IUIElement GetElement(string transactionId, int lookupId)
        {
            // A missing key yields null, which is logged and answered with null.
            List<IUIElement> elements = (List<IUIElement>)_cache.Get(transactionId);
            if (elements != null && elements.Count > 0)
                return elements[lookupId - 1];
            Log.ErrorFormat("Element look up failed for transactionId {0}, lookup Id {1} ", transactionId, lookupId);
            return null;
        }

        public List<IUIElement> GetElements(string transactionId)
        {
            // The as-cast gives null when the key is absent or holds something other than this
            // list type.
            return _cache.Get(transactionId) as List<IUIElement>;
        }

        public int AddOrUpdateElement(string transactionId, IUIElement element)
        {
            if (!_cache.Contains(transactionId))
            {
                CacheItemPolicy policy = new CacheItemPolicy();
                // With a sliding window, each access restarts the five minutes, so only an idle
                // transaction expires.
                policy.SlidingExpiration = new TimeSpan(0, 5, 0);
                List<IUIElement> lstElements = new List<IUIElement>();
                lstElements.Add(element);
                _cache.Add(transactionId, lstElements, policy);
                // The first element of a transaction always gets id 1.
                return lstElements.Count;
            }
            else
            {
                List<IUIElement> lstElements = (List<IUIElement>)_cache.Get(transactionId);
                // The cached list is changed in place, so ids already handed out keep pointing at
                // the same elements.
                lstElements.Add(element);
                // The entry is stored again with the same five-minute sliding window, so a
                // transaction with several elements still expires when idle.
                _cache.Set(transactionId, lstElements, new CacheItemPolicy { SlidingExpiration = new TimeSpan(0, 5, 0) });
                return lstElements.Count;
            }
        }

        public void RemoveElement(string transactionId, Action action = null)
        {
            try
            {
                // Callback errors are logged and do not prevent the removal below.
                action?.Invoke();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            _cache.Remove(transactionId);
        }
    }
}
