using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CalbeFen;
using CalbeFen.Contract;

namespace ZalsaNor
{
    /// <summary>
    /// Singleton holding multi-find results keyed by transaction, content type, flow id and step.
    /// </summary>
    public class ElementLookUpCacheForMultiFind
    {
        private static ElementLookUpCacheForMultiFind instance = null;
       public ConcurrentDictionary<Tuple<string, string,string, int>, List<object>> _cacheForMultiFind = new ConcurrentDictionary<Tuple<string, string,string, int>, List<object>>();
        private static readonly object Instancelock = new object();

        private ElementLookUpCacheForMultiFind()
        {
        }
        public static ElementLookUpCacheForMultiFind Instance
        {
            get
            {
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
            // Tuple keys compare by value, so the same four fields from a later request hit the
            // same entry.
            Tuple<string, string,string, int> tupleKey = new Tuple<string, string,string, int>(request.transaction_id, request.request.content_type, request.request.flow_id ,request.request.step);
            if (_cacheForMultiFind.ContainsKey(tupleKey))
            {
                // An existing key is overwritten, so only the latest result list for a step is
                // kept.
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
            // Separate contains and index calls are not atomic; a concurrent removal between them
            // throws KeyNotFoundException.
            if (_cacheForMultiFind.ContainsKey(tupleKey) && _cacheForMultiFind[tupleKey] != null)
            {
                return _cacheForMultiFind[tupleKey];
            }
            return null;
        }

        public void RemoveElementsFromCache(MultiFindRequest mfr)
        {
            Tuple<string, string, string, int> tupleKey = new Tuple<string, string, string, int>(mfr.transaction_id, mfr.request.content_type, mfr.request.flow_id, mfr.request.step);
            if (_cacheForMultiFind.ContainsKey(tupleKey))
            {
                List<Object> xx = _cacheForMultiFind[tupleKey];
                // The key is built from mfr itself, so its flow id always equals mfr's and this
                // condition is never true; no entry is removed here.
                if(tupleKey.Item1 == mfr.transaction_id && tupleKey.Item2 == mfr.request.content_type && tupleKey.Item3 != mfr.request.flow_id)
                {
                    _cacheForMultiFind.TryRemove(tupleKey, out xx);
                }
            }
        }
    }
}
