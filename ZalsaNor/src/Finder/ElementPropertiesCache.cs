/*
 * Caches UI Automation property values as strings behind a lazily created singleton, keyed first
 * by an element's runtime id and then by property id. Get reads the cache under the shared lock.
 * On a miss it reads the property live through CommonUtil and stores the result. A null or empty
 * runtime id bypasses the cache entirely.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;
using log4net;

namespace ZalsaNor.Finder
{
    public sealed class ElementPropertiesCache
    {
        private static ElementPropertiesCache instance = null;
        private static readonly object lockObject = new object();
        /// <summary>
        /// The outer map is created with a size of 1000 runtime ids.
        /// </summary>
        FixedSizeDictionary<string, Dictionary<int, string>> elementPropertiesCache = new FixedSizeDictionary<string, Dictionary<int, string>>(1000);
        private ElementPropertiesCache()
        {
            
        }
        public static ElementPropertiesCache Instance()
        {
            if (instance == null)
            {
                lock (lockObject)
                {
                    // The check is repeated inside the lock, so two threads that both pass the
                    // outer test still create only one instance.
                    if (instance == null)
                    {
                        instance = new ElementPropertiesCache();
                    }
                }
            }
            return instance;
        }

        public string Get(int propertyId, string runtimeId, IUIAutomationElement element)
        {
            if (string.IsNullOrEmpty(runtimeId))
            {
                return CommonUtil.GetPropertyValue(propertyId, element).ToString();
            }

            // The cache and its plain inner dictionaries are shared by all callers, so they are
            // read and changed under the lock.
            lock (lockObject)
            {
                if (elementPropertiesCache.TryAndGet(runtimeId, out Dictionary<int, string> propertiesDict))
                {

                    // A stored value is never refreshed, so later changes to the element's
                    // property are not seen for this runtime id.
                    if (!propertiesDict.TryGetValue(propertyId, out string value))
                    {
                        // Convert.ToString turns a null property value into an empty string, so an
                        // empty string is what gets cached.
                        value = System.Convert.ToString(CommonUtil.GetPropertyValue(propertyId, element));
                        propertiesDict.Add(propertyId, value);
                    }

                    return value;
                }
            
                propertiesDict = new Dictionary<int, string> { { propertyId, Convert.ToString(CommonUtil.GetPropertyValue(propertyId, element)) } };
            
                elementPropertiesCache.Add(runtimeId, propertiesDict);
            
                return propertiesDict[propertyId];
            }
        }
    }
}
