/*
 * Process-wide singleton that caches the element lists found for multi-find steps, so a later
 * request for the same step can reuse them. Each entry is keyed by transaction id, content type,
 * flow id and step. AddElement stores or replaces a list, GetAvailableCachedElement reads it back,
 * and RemoveElementsFromCache evicts the entries that the same transaction and content type left
 * under other flows. Entries live in a ConcurrentDictionary, and creating the instance is locked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CalbeFen;
using CalbeFen.Contract;

namespace ZalsaNor
{
    public class ElementLookUpCacheForMultiFind
    {
        private static ElementLookUpCacheForMultiFind instance = null;
       /// <summary>
       /// Key order is (transaction_id, content_type, flow_id, step); Tuple compares by value, so
       /// two requests with the same four values share one entry.
       /// </summary>
       public ConcurrentDictionary<Tuple<string, string,string, int>, List<object>> _cacheForMultiFind = new ConcurrentDictionary<Tuple<string, string,string, int>, List<object>>();
        private static readonly object Instancelock = new object();

        private ElementLookUpCacheForMultiFind()
        {
        }
        public static ElementLookUpCacheForMultiFind Instance
        {
            get
            {
                // The lock is taken on every read, so concurrent first accesses still create a
                // single instance.
                lock (Instancelock)
                {
                    if (instance == null)
                    {
                        instance = new ElementLookUpCacheForMultiFind();
                    }
                    return instance;
                }
            }
        }

        public void AddElement(List<Object> elements ,MultiFindRequest request)
        {
            Tuple<string, string,string, int> tupleKey = new Tuple<string, string,string, int>(request.transaction_id, request.request.content_type, request.request.flow_id ,request.request.step);
            // For an existing key the stored list is replaced, so the last call wins; a new key is
            // added.
            if (_cacheForMultiFind.ContainsKey(tupleKey))
            {
                _cacheForMultiFind[tupleKey] = elements;
            }
            else
            {
                _cacheForMultiFind.TryAdd(tupleKey, elements);
            }
        }

        public List<Object> GetAvailableCachedElement(MultiFindRequest mfr)
        {
            Tuple<string, string, string, int> tupleKey = new Tuple<string, string, string, int>(mfr.transaction_id, mfr.request.content_type, mfr.request.flow_id, mfr.request.step);
            // One atomic read, so an entry removed by a concurrent miss of another flow reads as
            // not cached.
            if (_cacheForMultiFind.TryGetValue(tupleKey, out List<Object> elements) && elements != null)
            {
                return elements;
            }
            return null;
        }

        public void RemoveElementsFromCache(MultiFindRequest mfr)
        {
            // Keys returns a snapshot, so removing entries inside this loop does not disturb the
            // enumeration.
            foreach (Tuple<string, string, string, int> tupleKey in _cacheForMultiFind.Keys)
            {
                List<Object> removedElements;
                // Entries of the same transaction and content type cached for another flow are
                // dropped, so a stale match of an earlier flow is not offered again.
                if(tupleKey.Item1 == mfr.transaction_id && tupleKey.Item2 == mfr.request.content_type && tupleKey.Item3 != mfr.request.flow_id)
                {
                    // Example: with entries for flows A and B of transaction T and content type c,
                    // a call for flow B drops every (T, c, A, step) and keeps (T, c, B, step) and
                    // entries of other transactions.
                    _cacheForMultiFind.TryRemove(tupleKey, out removedElements);
                }
            }
        }
    }
}
