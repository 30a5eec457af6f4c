/*
 * Caches lists of found UI elements under automation-id keys and under name keys, so a later
 * lookup can skip a fresh search. All reads and writes go through one shared instance guarded by
 * one lock. AddById or AddByName fill the cache. Find answers a request by trying its automation
 * id first and its name second. The invalidate methods drop one key or the whole cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaNor.Finder
{
    /// <summary>
    /// Wraps one cached element together with the local time it was cached.
    /// </summary>
    class CachedElement
    {
        internal CalbeFen.IUIElement Data;
        internal DateTime Moment;

        internal CachedElement(CalbeFen.IUIElement data)
        {
            Data = data;
            Moment = DateTime.Now;
        }
    }

    public class SapFinderSmartCache
    {
        public static SapFinderSmartCache Instance
        {
            get => _instance;
        }
        private static SapFinderSmartCache _instance = new SapFinderSmartCache();

        private Dictionary<string, List<CachedElement>> _elementsByAutomationId = new Dictionary<string, List<CachedElement>>(10);
        private Dictionary<string, List<CachedElement>> _elementsByName = new Dictionary<string, List<CachedElement>>(10);
        private readonly object _lock = new object();

        private SapFinderSmartCache()
        {
        }

        /// <summary>
        /// Removes the given key from both maps, because the same string may have been stored as an
        /// id key or as a name key.
        /// </summary>
        public void InvalidateCachedElements(string property)
        {
            lock (_lock)
            {
                _elementsByAutomationId.Remove(property);
                _elementsByName.Remove(property);
            }
        }

        public void InvalidateCache()
        {
            lock (_lock)
            {
                _elementsByAutomationId.Clear();
                _elementsByName.Clear();
            }
        }

        public void AddById(string id, List<CalbeFen.IUIElement> elements)
        {
            Add(id, elements, _elementsByAutomationId);
            CalbeFen.Logger.Log.DebugFormat("{0} elements by id={1} appended to smart cache", elements.Count, id);
        }

        public void AddByName(string name, List<CalbeFen.IUIElement> elements)
        {
            Add(name, elements, _elementsByName);
            CalbeFen.Logger.Log.DebugFormat("{0} elements by name={1} appended to smart cache", elements.Count, name);
        }

        private void Add(string key, List<CalbeFen.IUIElement> elements, Dictionary<string, List<CachedElement>> storage)
        {
            lock (_lock)
            {
                // The first list stored for a key wins. Later adds for the same key are ignored
                // until that key is invalidated.
                if (!storage.ContainsKey(key))
                {
                    var cachedData = new List<CachedElement>(elements.Count);
                    foreach (var elem in elements)
                    {
                        cachedData.Add(new CachedElement(elem));
                    }
                    storage.Add(key, cachedData);
                }
            }
            CalbeFen.Logger.Log.DebugFormat("{0} elements by name={1} appended to smart cache", elements.Count, key);
        }

        public List<CalbeFen.IUIElement> Find(CalbeFen.Contract.Request request, sapfewse.GuiSession session)
        {
            List<CalbeFen.IUIElement> elements = null;

            lock (_lock)
            {
                if (!string.IsNullOrWhiteSpace(request.automation_id))
                {
                    // Id entries are looked up as the session id followed by the relative form of
                    // the automation id. Callers of AddById must build their key the same way.
                    var key = session.Id + SAPCommonUtil.GetRelativeId(request.automation_id);
                    if (_elementsByAutomationId.TryGetValue(key, out var cachedElements))
                    {
                        CalbeFen.Logger.Log.DebugFormat("Found {0} elements by AUID in smart cache", cachedElements.Count);
                        elements = new List<CalbeFen.IUIElement>(cachedElements.Select(ce => ce.Data));
                    }
                }

                // The name map is checked only when the id lookup found nothing. Its key is the
                // bare name with no session prefix.
                if (elements == null && !string.IsNullOrEmpty(request.name))
                {
                    if (_elementsByName.TryGetValue(request.name, out var cachedElements))
                    {
                        CalbeFen.Logger.Log.DebugFormat("Found {0} elements by name in smart cache", cachedElements.Count);
                        elements = new List<CalbeFen.IUIElement>(cachedElements.Select(ce => ce.Data));
                    }
                }
            }
            // Null means a cache miss. A key cached with an empty list returns an empty list. The
            // result is always a new list, so callers can change it without affecting the cache.
            return elements;
        }
    }
}
