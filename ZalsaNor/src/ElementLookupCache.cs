/*
 * Holds UI Automation control type ids for button, text and tab, and a static, process-wide map
 * from increasing integer ids to elements. addElement hands out the next id and stores the element
 * under it, getElement returns the element or null, and clearCache empties the map and restarts
 * numbering so that the next id is 1.
 */
using CalbeFen;
using static CalbeFen.Logger;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;

namespace ZalsaNor
{
    public class UIAutomationControlTypeIdentifiers{
    
         public const int ButtonControlType = 50000;
         public const int TextControlType = 50020;
         public const int TabControlType = 50018;
    }

    public static class ElementLookUpCache
    {
        private static ConcurrentDictionary<int, IUIElement> _cache = new ConcurrentDictionary<int, IUIElement>();

        private static int nLookUpId = 0;
        private static object _lock = new object();
        public static void clearCache()
        {
            // The dictionary is a concurrent one and the id counter is locked, so a concurrent add
            // and clear cannot corrupt either.
            _cache.Clear();
            resetId();

        }

        public static int addElement(IUIElement element)
        {
            // Ids start at 1 after a reset: the first addElement returns 1, the second 2.
            int id = getNextId();
            _cache[id] = element;
            return id;
        }

        public static IUIElement getElement(int lookUpId)
        {
            IUIElement ele = null;
            try
            {
                // A missing id throws KeyNotFoundException, which is logged here, and the method
                // returns null.
                ele = _cache[lookUpId];
            }catch(Exception e)
            {
                Log.ErrorFormat("Element look up failed for lookup Id {0}, exception {1}", lookUpId, e.Message);
            }
            return ele;
        }

        private static int getNextId()
        {
            int nNextId = 0;
            // Incrementing and reading the counter under the same lock means two concurrent
            // callers never receive the same id.
            System.Threading.Monitor.Enter(_lock);
            nLookUpId++;
            nNextId = nLookUpId;
            System.Threading.Monitor.Exit(_lock);
            return nNextId;
        }

        private static void resetId()
        {
            System.Threading.Monitor.Enter(_lock);
            nLookUpId = 0;
            System.Threading.Monitor.Exit(_lock);
        }
    }
}
