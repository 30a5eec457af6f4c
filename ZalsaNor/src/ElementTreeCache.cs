/*
 * Holds the shared cache instances for SAP GUI and UI Automation windows, and a counter that
 * throttles how often a window's element tree is walked again. InitializeTreeCache picks the kind
 * of cache from the accessibility type, creates it once and zeroes its counter, and
 * GetElementTreeCache returns whichever kind was picked last. CanWalkElementTree allows a walk
 * every second call, or whenever the window title differs from the one the last walk recorded.
 * ResetCounterForNextTreeWalk then pushes the counter below one, so more calls must pass before
 * the next walk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using sapfewse;
using UIAutomationClient;
using CalbeFen;
using static CalbeFen.Logger;

namespace ZalsaNor
{
    public abstract class ElementTreeCache
    {
        /// <summary>
        /// A walk is allowed when this reaches 1. Values below zero delay the next walk by one call
        /// for each step below zero.
        /// </summary>
        private int counter = 0;
        private string currentPageTitle = string.Empty;
        protected string pageTitle = string.Empty;
        private static AutomationElementTreeCache automationElementTreeCache;
        private static SAPElementTreeCache sapElementTreeCache;
        private static AutomationElementTreeCache automationElementTreeCacheNew;
        private static SAPElementTreeCache sapElementTreeCacheNew;

        private static bool isCurrentTreeCacheTypeSAP = false;
        /// <summary>
        /// These flags are static, so they are shared by both kinds of cache and by every instance.
        /// </summary>
        public static  bool hasElementTreeChanged = false;
        public static bool hasPageTitleChanged = false;
        public Stopwatch stopWatch = new Stopwatch();
        public bool isCacheWalkActive = false;
        public abstract void WalkElementTree(IntPtr hwnd, int multiFindTreeWalk, CancellationToken token);

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual List<AutomationElementTree> GetElementsFromDictionary(string property,string propertyValue)
        {
            return default;
        }
        
        public virtual List<SAPElementTree> GetElementsFromDictionary(string property)
        {
            return default;
        }
        
        /// <summary>
        /// Traced from 0: the first call gives 1 and allows a walk, the next gives 2 and refuses
        /// unless the title changed, and the third resets to 0, raises it to 1 and allows a walk
        /// again.
        /// </summary>
        public bool CanWalkElementTree(IntPtr hwnd)
        {
            if (counter > 1)
            {
                counter = 0;
            }
            counter ++;
            if (AccesibilityUtil.IsSAPGUI(CommonUtil._accessibility_type))
            {
                // With no SAP session there is nothing to walk. The SAP cache is cleared and the
                // counter zeroed, so the first call after a session appears allows a walk.
                GuiSession guiSession = SAPElementProcessor.Instance.getSession(hwnd);
                if (guiSession == null)
                {
                    sapElementTreeCache?.ClearCache();
                    counter = 0;
                    return false;
                }
                
                currentPageTitle = guiSession.ActiveWindow?.Text ?? string.Empty;
            }
            else
            {
                currentPageTitle = CommonUtil.GetWindowDetails(hwnd).title;
            }
            // Recorded on every call, even when the counter alone would allow the walk.
            hasPageTitleChanged = !currentPageTitle.Equals(pageTitle);
            
            return (counter == 1 || !currentPageTitle.Equals(pageTitle));
        }

        /// <summary>
        /// With a positive gap the counter drops by that gap. For example, from 1 with a gap of 3
        /// it becomes -2, and the walk is allowed again on the third call.
        /// </summary>
        public void ResetCounterForNextTreeWalk(int multiFindTreeWalkGap)
        {
            stopWatch.Stop();
            int timeConsumedFromTreeWalk = (int)stopWatch.ElapsedMilliseconds;
            if (multiFindTreeWalkGap > 0)
            {
                counter = counter - multiFindTreeWalkGap;
            }
            else
            {
                int seconds = timeConsumedFromTreeWalk / 1000;
                seconds = seconds == 0 ? seconds + 1 : seconds;
                // Scales the elapsed time up by a factor of (seconds + 3) / seconds, using integer
                // division. For 2500 ms: seconds is 2, the time becomes 1250 * 5 = 6250, and 6250
                // / 800 = 7 is subtracted from the counter. For 400 ms: seconds becomes 1, the
                // time becomes 1600, and 2 is subtracted.
                timeConsumedFromTreeWalk = timeConsumedFromTreeWalk / seconds * (seconds + 3);
                counter = counter - (timeConsumedFromTreeWalk / 800);
                Log.DebugFormat("Time taken to walk tree is {0} s and resetting counter to {1}", seconds, counter);
            }
        }
        
        public void SetCounter(int counter)
        {
            this.counter = counter;
        }

        public String GetCurrentPageTitle()
        {
            return currentPageTitle;
        }

        /// <summary>
        /// Reuses an existing instance, so cached maps survive a switch between the two kinds. Only
        /// the counter is reset, which makes the next CanWalkElementTree call allow a walk.
        /// </summary>
        public static void InitializeTreeCache()
        {
            if (AccesibilityUtil.IsSAPGUI(CommonUtil._accessibility_type))
            {
                sapElementTreeCache = sapElementTreeCache == null ? new SAPElementTreeCache() : sapElementTreeCache;
                sapElementTreeCache.SetCounter(0);
                isCurrentTreeCacheTypeSAP = true;
            }
            else
            {
                automationElementTreeCache = automationElementTreeCache == null ? new AutomationElementTreeCache() : automationElementTreeCache;
                automationElementTreeCache.SetCounter(0);
                isCurrentTreeCacheTypeSAP = false;
            }
        }
        
        /// <summary>
        /// Same as the overload above, but uses the given accessibility type instead of the global
        /// one.
        /// </summary>
        public static void InitializeTreeCache(String accessibilityType)
        {
            if (AccesibilityUtil.IsSAPGUI(accessibilityType))
            {
                sapElementTreeCache = sapElementTreeCache == null ? new SAPElementTreeCache() : sapElementTreeCache;
                sapElementTreeCache.SetCounter(0);
                isCurrentTreeCacheTypeSAP = true;
            }
            else
            {
                automationElementTreeCache = automationElementTreeCache == null ? new AutomationElementTreeCache() : automationElementTreeCache;
                automationElementTreeCache.SetCounter(0);
                isCurrentTreeCacheTypeSAP = false;
            }
        }

        public static ElementTreeCache GetSapElementTreeCache()
        {
            
                return sapElementTreeCache;
        }
        /// <summary>
        /// Returns null if the chosen kind was never initialized.
        /// </summary>
        public static ElementTreeCache GetElementTreeCache()
        {
            if (isCurrentTreeCacheTypeSAP)
            {
                return sapElementTreeCache;
            }
            
                return automationElementTreeCache;
            
        }
        
        
        /// <summary>
        /// Zeroes the counter of every instance that exists, so the next CanWalkElementTree call on
        /// either cache allows a walk. The cached maps are left as they are.
        /// </summary>
        public static void ResetAllCaches()
        {
            if (null != sapElementTreeCache)
            {
                sapElementTreeCache.SetCounter(0);
            }

            if (null != automationElementTreeCache)
            {
                automationElementTreeCache.SetCounter(0);
            }
            
        }
        
    }
}
