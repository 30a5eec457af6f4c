/*
 * Keeps one shadow cache of UI Automation elements per window, keyed by an accessible handle that
 * a caller's original handle maps to. A populate request starts a background task that collects
 * the window's descendants, either with one FindAllBuildCache call or with a recursive tree walk,
 * and adds them to that window's cache. A process-wide flag lets only one populate run at a time.
 * In one-shot mode a rebuild resolver watches for changes and requests repopulation through the
 * static constructor's handler; otherwise a structure change handler is registered for each
 * window. Cleanup drops the cache and releases whichever hook was set up.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UIAutomationClient;
using CalbeFen;
using static CalbeFen.Logger;
using CalbeFen.Observer;
using CalbeFen.Win32;
using ZalsaNor.Accessibility;
using ZalsaNor.Finder.Helper;
using ZalsaNor.Finder.Shadowui.OneShotCache;

namespace ZalsaNor.Finder.Shadowui
{
    public class ShadowUIManager
    {
        /// <summary>
        /// Shadow caches keyed by accessible window handle; GetFor creates entries on demand.
        /// </summary>
        private static ConcurrentDictionary<IntPtr, IShadowUI> ShadowUIMap = new ConcurrentDictionary<IntPtr, IShadowUI>();
        /// <summary>
        /// Structure change handlers registered outside one-shot mode, keyed by accessible handle,
        /// so Cleanup can unregister the same instance.
        /// </summary>
        private static Dictionary<IntPtr, UIStructureChangeEvent> StructureChangeMap = new Dictionary<IntPtr, UIStructureChangeEvent>();
        /// <summary>
        /// Maps a caller's original window handle to the handle accessibility was enabled on.
        /// </summary>
        private static ConcurrentDictionary<IntPtr, IntPtr> originalHandleVsAccessibleHandleMap = new ConcurrentDictionary<IntPtr, IntPtr>();
        private static readonly ShadowCacheRebuildResolver CacheBuildResolver = new ShadowCacheRebuildResolver();
        /// <summary>
        /// Nonzero while a populate task runs. It is read and raised under PopulateStartLock, and
        /// cleared when the task ends or the start throws.
        /// </summary>
        private static long _populateShadowUIThreadFlag = 0;
        private static readonly object PopulateStartLock = new object();
        /// <summary>
        /// The most recently started populate task; a waiting caller polls it.
        /// </summary>
        private static Task populateShadowUI = null;
        /// <summary>
        /// Together with THREAD_SLEEP_TIME this caps a waiting caller at 50 × 100 ms, about 5
        /// seconds.
        /// </summary>
        private const int POPULATE_WAIT_COUNTER = 50;
        private const int THREAD_SLEEP_TIME = 100;
        /// <summary>
        /// Walk state handed by ref through the recursion, so elementCount increments made at any
        /// depth reach the top-level caller.
        /// </summary>
        private struct StructureChangeData
        {
            public IUIAutomationTreeWalker walker;
            public IUIAutomationCacheRequest cacheRequest;
            public CancellationToken token;
            public List<IUIAutomationElement> elements;
            public int elementCount;
        }

        /// <summary>
        /// Recorded at each start for the multiple-populate log line.
        /// </summary>
        private static DateTime _lastPopulateStartTime = DateTime.MinValue;
        private static IntPtr _lastPopulateWindowHandle = IntPtr.Zero;
        private static bool _isPopulateInProgress;

        static ShadowUIManager()
        {
            CacheBuildResolver.OnUiChanged += (sender, windowHandle) =>
            {
                // The request does not wait; in one-shot mode it is therefore skipped while the
                // resolver still reports the window as changing.
                RunPopulateShadowUIThread(windowHandle, new CancellationToken(), false);
            };
        }

        public static bool IsPopulateInProgress()
        {
            // Plain unsynchronized read; true from a populate start until its task finishes or the
            // start throws.
            return _isPopulateInProgress;
        }

        public static bool ShadowUIExists(IntPtr windowHandle)
        {
            return ShadowUIMap.ContainsKey(windowHandle);
        }

        public static ConcurrentDictionary<IntPtr, IShadowUI> GetShadowUIMap()
        {
            return ShadowUIMap;
        }

        public static bool ShadowUIExists(IntPtr windowHandle, IntPtr originalHandle)
        {
            // True only when the original handle has been mapped and the given handle has a cache;
            // the two handles are checked separately.
            return originalHandleVsAccessibleHandleMap.ContainsKey(originalHandle) && ShadowUIMap.ContainsKey(windowHandle);
        }

        /// <summary>
        /// Returns the mapped accessible handle. When the handle is not a key it returns the input
        /// unchanged and logs a warning, so already-accessible handles pass through as they are.
        /// </summary>
        private static IntPtr GetAccessibleWindowHandle(IntPtr windowHandle)
        {
            if (originalHandleVsAccessibleHandleMap.ContainsKey(windowHandle))
            {
                windowHandle = originalHandleVsAccessibleHandleMap[windowHandle];
            }
            else
            {
                Log.Warn("ShadowUIManager : Accessible handle not present for window handle " + windowHandle);
            }
            return windowHandle;
        }

        public static void Cleanup(IntPtr windowHandle)
        {
            // Translated first, so a caller may pass an original or an accessible handle.
            windowHandle = GetAccessibleWindowHandle(windowHandle);
            // A window whose populate made no cache still has its change handlers, so they are
            // released too.
            if (ShadowUIMap.ContainsKey(windowHandle) || StructureChangeMap.ContainsKey(windowHandle) || CommonUtil.IsShadowUiOneShot())
            {
                ShadowUIMap.TryRemove(windowHandle, out _);
                if (CommonUtil.IsShadowUiOneShot())
                {
                    // In one-shot mode the resolver holds this window's hooks, so it releases
                    // them. Otherwise the handler registered on the automation root is removed.
                    CacheBuildResolver.Cleanup(windowHandle);
                }
                else
                {
                    if (StructureChangeMap.ContainsKey(windowHandle))
                    {
                        UIStructureChangeEvent structureChangeEventHandler = StructureChangeMap[windowHandle];
                        AutomationUtil.GetAutomation().RemoveStructureChangedEventHandler(AutomationUtil.GetAutomationRootElement(), structureChangeEventHandler);
                        StructureChangeMap.Remove(windowHandle);
                    }
                }                
            }
        }

        public static void Cleanup(int processId)
        {
            // The keys are copied to a list because Cleanup removes entries while the loop runs;
            // each handle is matched to its owning process first.
            IList<IntPtr> windowHandles = ShadowUIMap.Keys.ToList();
            int pid = 0;
            foreach (IntPtr handle in windowHandles)
            {
                NativeMethods.GetWindowThreadProcessId(handle, out pid);
                if (pid != processId) continue;
                Cleanup(handle);
            }
        }

        public static IShadowUI GetFor(IntPtr windowHandle)
        {
            windowHandle = GetAccessibleWindowHandle(windowHandle);
            // When two threads race here, TryAdd keeps the first instance, and both callers return
            // that one.
            if (!ShadowUIExists(windowHandle))
            {
                ShadowUIMap.TryAdd(windowHandle, new ShadowUI());
            }
            return ShadowUIMap[windowHandle];
        }

        public static Dictionary<string, object> GetPropertyInfo(IntPtr windowHandle, List<string> properties)
        {
            windowHandle = GetAccessibleWindowHandle(windowHandle);
            Dictionary<string, object> info = new Dictionary<string, object>();
            // An unknown window yields an empty dictionary and creates no cache; properties whose
            // value is null are left out.
            if (ShadowUIExists(windowHandle))
            {
                IShadowUI shadowUIObj = GetFor(windowHandle);
                foreach (string prop in properties)
                {
                    var propInfo = shadowUIObj.GetPropertyInfo(prop);
                    if (propInfo != null)
                    {
                        info.Add(prop, shadowUIObj.GetPropertyInfo(prop));
                    }
                }
            }
            return info;
        }

        public static bool RunPopulateShadowUIThread(IntPtr mainWindowHandle, CancellationToken token, bool shouldWait = false)
        {
            // Outside one-shot mode every request goes straight to the start. In one-shot mode it
            // must first pass ShouldTriggerShadowUiRepopulation. The result says whether a
            // populate task was started.
            return !CommonUtil.IsShadowUiOneShot() ||
                   CommonUtil.IsShadowUiOneShot() && ShouldTriggerShadowUiRepopulation(mainWindowHandle, shouldWait)
                   ? RunPopulateShadowUIThreadInternal(mainWindowHandle, token, shouldWait)
                   : false;
        }

        private static bool ShouldTriggerShadowUiRepopulation(IntPtr windowHandle, bool shouldWait = false)
        {
            try
            {
                windowHandle = GetAccessibleWindowHandle(windowHandle);
                // A waiting caller always proceeds; a non-waiting one is refused while the
                // resolver sees changes in progress. Any exception also refuses the request.
                if (!shouldWait && CacheBuildResolver.IsBeingChanged(windowHandle)) 
                {
                    Log.Debug("Cancel repopulation due to current UI updates are being detected");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Exception while triggering populate shadow Ui. Exception: {0}", ex);
            }
            return false;
        }

        public static bool RunPopulateShadowUIThreadInternal(IntPtr mainWindowHandle, CancellationToken token, bool shouldWait = false)
        {
            bool result = false;
            try
            {
                // The result is true only when this call started the task. A request arriving
                // while another populate runs returns false, and with shouldWait it waits on that
                // running task instead.
                mainWindowHandle = GetAccessibleWindowHandle(mainWindowHandle);
                
                // Only one populate task runs at a time across all windows; a request made while
                // the flag is nonzero starts nothing and returns false. The flag is read and raised
                // under a lock, so two requests at once cannot both read zero.
                lock (PopulateStartLock)
                {
                    if (Interlocked.Read(ref _populateShadowUIThreadFlag) == 0)
                    {
                        // The flag was just read as zero and is raised only under this lock, so this
                        // branch would run only if a populate were started some other way.
                        if (Interlocked.Read(ref _populateShadowUIThreadFlag) > 0)
                        {
                            double durationSeconds = (DateTime.UtcNow - _lastPopulateStartTime).TotalSeconds;

                            Log.Error($"[Impact][CachePopulateObserver] " +
                                      $"MultipleCachePopulate: true, " +
                                      $"WindowHandle: {_lastPopulateWindowHandle}, " +
                                      $"Duration: {durationSeconds:F2} seconds");
                        }

                        // The start time and handle are recorded before the flag is raised, so
                        // they describe the populate that is running.
                        _lastPopulateStartTime = DateTime.UtcNow;
                        _lastPopulateWindowHandle = mainWindowHandle;
                        _isPopulateInProgress = true;
                        // The flag is raised inside the lock before the task starts, so the task's
                        // reset at its end cannot come before this increment.
                        Interlocked.Increment(ref _populateShadowUIThreadFlag);
                        ThreadCreationObserver.Instance.Increment(ThreadType.PopulateShadowUi);
                        populateShadowUI = new Task(() => CallPopulateShadowUi(mainWindowHandle, token));
                        populateShadowUI.Start();
                        result = true;
                    }
                }
                // The waiter polls up to 50 times, 100 ms apart; after about 5 seconds it returns
                // while the task keeps running.
                if (shouldWait)
                {
                    for (int i = 0; i < POPULATE_WAIT_COUNTER; i++)
                    {
                        Thread.Sleep(THREAD_SLEEP_TIME);
                        if (populateShadowUI.IsCompleted)
                        {
                            break;
                        }
                    }
                }
                Log.DebugFormat($"RunPopulateShadowUIThread Populate action completed - {result} for token {token.GetHashCode()}");
                return result;
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Exception while running populate shadow Ui. Exception: {0}", ex);
            }
            // Reached only after an exception. Clearing the flag and the progress marker keeps
            // later requests from being refused forever.
            Interlocked.Exchange(ref _populateShadowUIThreadFlag, 0);
            _isPopulateInProgress = false;
            return false;
        }

        private static void CallPopulateShadowUi(IntPtr mainWindowHandle, CancellationToken token)
        {
            // PopulateShadowUIUsingFindAll catches its own exceptions, so the flag and marker
            // below are cleared after every attempt, successful or not; false then goes to
            // PageChangeHelper.SetCacheStatus.
            PopulateShadowUIUsingFindAll(mainWindowHandle, token);
            Interlocked.Exchange(ref _populateShadowUIThreadFlag, 0);
            _isPopulateInProgress = false;
            PageChangeHelper.SetCacheStatus(false);
        }

        private static void PopulateShadowUIUsingFindAll(IntPtr hwnd, CancellationToken token)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                List<IUIAutomationElement> elements = FindAllDependsOnConfiguration(hwnd, token);
                // Found elements are added to the window's cache only when there is at least one,
                // so an empty result adds nothing.
                if (elements.Count > 0)
                {
                    IShadowUI shadowUi = GetFor(hwnd);
                    shadowUi.AddMany(elements);
                }

                sw.Stop();
                
                var title = CommonUtil.GetWindowDetails(hwnd).title;
                // Commas become spaces so the comma-separated fields of the log line stay apart.
                title = title.Replace(',', ' ');
                Log.Debug($"[Observability][CachePopulateFindAllObserver] WindowHandle: {hwnd}, " +
                          $"PageTitle: {title}, " +
                          $"Algorithm: {CommonUtil.ShadowCachePopulateAlgo}, " +
                          $"ElementsAmount: {elements.Count}, " +
                          $"Duration: {sw.Elapsed.TotalSeconds:F2} seconds");
            }
            catch (System.OperationCanceledException ce)
            {
                Log.Debug(ce);
                // Cancellation clears the flag here, and CallPopulateShadowUi clears it again
                // afterwards.
                Interlocked.Exchange(ref _populateShadowUIThreadFlag, 0);
            }
            catch (Exception e)
            {
                Log.ErrorFormat(" Exception in populating shadow UI {0}", e);
            }
        }

        private static List<IUIAutomationElement> FindAllDependsOnConfiguration(IntPtr hwnd, CancellationToken token)
        {
            Log.DebugFormat($"Starting populate for window handle {hwnd}");

            // The value "tree-walk", in any case, selects the recursive walker; anything else,
            // null included, uses one FindAllBuildCache over all descendants.
            if (CommonUtil.ShadowCachePopulateAlgo?.ToLower() == "tree-walk")
                return FindAllUsingTreeWalker(hwnd, token);
            
            var sw = System.Diagnostics.Stopwatch.StartNew();
            IUIAutomationElement root = AutomationUtil.GetRootElement(hwnd);
            List<IUIAutomationElement> elements = new List<IUIAutomationElement>();
            if (root != null)
            {
                // The token is checked only before and after the single FindAllBuildCache call, so
                // cancellation cannot interrupt the call itself.
                token.ThrowIfCancellationRequested();
                IUIAutomationElementArray findAllResult = root.FindAllBuildCache(
                       TreeScope.TreeScope_Descendants,
                       CreateEmptyCondition(),
                       GetCacheRequest());
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < findAllResult.Length; i++)
                    elements.Add(findAllResult.GetElement(i));
            }

            sw.Stop();

            IPCObserver.Instance.Process(sw.Elapsed, "FindAllBuildCache");

            // Only this FindAll path reports its count to the resolver; the tree-walk path returns
            // earlier.
            if (CommonUtil.IsShadowUiOneShot())
            {
                CacheBuildResolver.UpdateFoundElementsAmount(hwnd, elements.Count);
            }
                
            Log.InfoFormat($"Find all for populating shadow ui cache found {elements.Count} elements for handle {hwnd}. " +
                           $"Total time taken - {sw.ElapsedMilliseconds} ms");
            
            return elements;
        }
        
        private static bool IsScrollBarElement(IUIAutomationElement element)
        {
            // Matches the localized control type text against "scroll bar", ignoring case. A null
            // element or a missing value gives false, which also ends the skip loop in the walk.
            string controlType = element?.GetCurrentPropertyValue(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId)?.ToString();
            return controlType != null && controlType.Equals("scroll bar", StringComparison.OrdinalIgnoreCase);
        }

        private static List<IUIAutomationElement> FindAllUsingTreeWalker(IntPtr hwnd, CancellationToken token)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            IUIAutomation automation = AutomationUtil.GetAutomation();
            IUIAutomationElement root = AutomationUtil.GetRootElement(hwnd);

            StructureChangeData structureChangeData = new StructureChangeData
            {
                walker = automation.CreateTreeWalker(CreateEmptyCondition()),
                cacheRequest = GetCacheRequest(),
                token = token,
                elements = new List<IUIAutomationElement>()
            };

            // A missing root returns an empty list before any cache is created.
            if (root == null)
            {
                return structureChangeData.elements;
            }

            // Called before the walk, so the window has a cache entry even when the walk finds
            // nothing or throws.
            IShadowUI shadowUi = GetFor(hwnd);
            structureChangeData.elementCount = 0;
            try
            {
                int maxDepth = 0;
                bool bNeedDepthFiltering = false;
                // A TreeDepthLevel of zero or less turns depth filtering off.
                if (CommonUtil.TreeDepthLevel > 0) {
                    bNeedDepthFiltering = true;
                }
                // The root's children are walked at depth 0.
                maxDepth = FindAllFollowingTheStructure(root,maxDepth,bNeedDepthFiltering, ref structureChangeData);
                sw.Stop();

                IPCObserver.Instance.Process(sw.Elapsed, "FindAllTreeWalk");
                
                Log.InfoFormat("Treewalk for populating shadow ui cache found {0} elements for handle {1}, Window Title {2}." +
                             "Total time taken {3} ms, Max Depth {4} ",
                             structureChangeData.elementCount, hwnd, CommonUtil.GetWindowDetails(hwnd).title, sw.ElapsedMilliseconds, maxDepth);
            }
            catch (Exception)
            {
                // A cancelled or failed walk is not returned as a complete list; the caller logs it
                // and keeps the cache the window has.
                throw;
            }
            return structureChangeData.elements;
        }

        /// <summary>
        /// Depth-first pre-order: each child is appended before its descendants, then its next
        /// sibling follows, and the deepest level reached is returned. Example with TreeDepthLevel
        /// 2: the calls at depths 0, 1 and 2 add children three levels below the root, and the call
        /// at depth 3 returns 3 at once. A root whose only child has no children returns 1.
        /// </summary>
        private static int FindAllFollowingTheStructure(IUIAutomationElement parent, int depth, bool bNeedDepthFiltering, ref StructureChangeData structureChangeData)
        {
            if (bNeedDepthFiltering && depth > CommonUtil.TreeDepthLevel)
            {
                return depth;
            }

            IUIAutomationElement child = structureChangeData.walker.GetFirstChildElementBuildCache(parent, structureChangeData.cacheRequest);
            // Scroll bars at the head of a parent's children are left out with their parts, and
            // the walk goes on with the siblings after them. A scroll bar found later among the
            // siblings is still added.
            while (IsScrollBarElement(child))
            {
                child = structureChangeData.walker.GetNextSiblingElementBuildCache(child, structureChangeData.cacheRequest);
            }
            if (child == null)
            {
                return depth;
            }

            int maxDepth = depth;
            do
            {
                // Checked once per element, so cancellation stops the walk between elements.
                structureChangeData.token.ThrowIfCancellationRequested();
                structureChangeData.elements.Add(child);
                structureChangeData.elementCount++;
                int childDepth = FindAllFollowingTheStructure(child, depth + 1, bNeedDepthFiltering, ref structureChangeData);
                maxDepth = Math.Max(maxDepth, childDepth);
                // Siblings are fetched with the same cache request, so each comes back with the
                // cached properties.
                child = structureChangeData.walker.GetNextSiblingElementBuildCache(child, structureChangeData.cacheRequest);
            } while (child != null);
            return maxDepth;
        }

        public static bool ShouldFallbackAndPopulate(IntPtr windowHandle)
        {
            // Gives the same result as IsCacheRepopulationNeeded.
            return IsCacheRepopulationNeeded(windowHandle);
        }

        private static IUIAutomationCondition CreateEmptyCondition()
        {
            IUIAutomation automation = AutomationUtil.GetAutomation();
            List<IUIAutomationCondition> conditions = new List<IUIAutomationCondition>();
            // Adds the on-screen and content-element conditions only when
            // FilterUnImportantElements is set, and these also limit which elements the tree
            // walker visits; otherwise an empty array goes to CreateAndConditionFromArray.
            if (CommonUtil.FilterUnImportantElements) {
                IUIAutomationCondition offscreenCondition = automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsOffscreenPropertyId, false);
                IUIAutomationCondition contentElementCondition = automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsContentElementPropertyId, true);
                conditions.Add(offscreenCondition);
                conditions.Add(contentElementCondition);
            }
            return automation.CreateAndConditionFromArray(conditions.ToArray());
        }

        public static bool CreateStructureChangeEventForTheCurrentApplication(IntPtr handleToEnableAccessibility, IntPtr originalHandle)
        {
            bool result = false;
            // Event hooks are set up only while a window has no cache, and a structure change
            // handler only once, so repeated calls for the same handle do not register duplicate
            // handlers.
            bool existsInCacheMap = ShadowUIExists(handleToEnableAccessibility);
            Log.DebugFormat("Accessibility Enablement completed successfully for handle {0} and now Structure change event to be created? {1}", handleToEnableAccessibility, !existsInCacheMap);
            // Hooks are set up only while the window has no cache, and a handler only once per
            // handle, so repeated calls register no duplicates.
            if (!existsInCacheMap)
            {
                if (CommonUtil.IsShadowUiOneShot())
                {
                    // In one-shot mode the resolver's Setup is called for the window instead of
                    // registering a handler here.
                    CacheBuildResolver.Setup(handleToEnableAccessibility);
                }
                else if (!StructureChangeMap.ContainsKey(handleToEnableAccessibility))
                {
                    UIStructureChangeEvent structureChangeEventHandler = new UIStructureChangeEvent(handleToEnableAccessibility);
                    StructureChangeMap[handleToEnableAccessibility] = structureChangeEventHandler;
                    // Registered on the automation root for all descendants, not on the window's
                    // element; the handler receives the window handle at construction.
                    AutomationUtil.GetAutomation().AddStructureChangedEventHandler(AutomationUtil.GetAutomationRootElement(), 
                        TreeScope.TreeScope_Descendants, 
                        GetCacheRequest(), 
                        structureChangeEventHandler);
                }
            }
            // A populate starts only when the original handle is not mapped or the window has no
            // cache.
            bool cacheBuildOrPageChangeStatus = ShadowUIExists(handleToEnableAccessibility,originalHandle);
            if(!cacheBuildOrPageChangeStatus)
            {
                originalHandleVsAccessibleHandleMap[originalHandle] = handleToEnableAccessibility;
                result = RunPopulateShadowUIThread(handleToEnableAccessibility, new CancellationToken());
                if (!result)
                {
                    // The mapping is removed when no populate task was started, so the next call
                    // for this original handle tries again.
                    originalHandleVsAccessibleHandleMap.TryRemove(originalHandle, out _);
                }
                
            }
            return result;
        }
        
        internal static IUIAutomationCacheRequest GetCacheRequest()
        {
            // Builds a new request on each call; these seven properties are retrieved together
            // with each element the request is used for.
            IUIAutomationCacheRequest cacheRequest = AutomationUtil.GetAutomation().CreateCacheRequest();
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_AutomationIdPropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_ClassNamePropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_RuntimeIdPropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_HelpTextPropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId);
            return cacheRequest;
        }

        internal static bool IsCacheRepopulationNeeded(IntPtr windowHandle)
        {
            // The window and cache checks always run; the UI-change check runs only when structure
            // change events are not ignored. Any signal that is true makes repopulation needed.
            var windowChanged = PageChangeHelper.isWndHandleChanged(windowHandle);
            var cacheStatus = PageChangeHelper.GetCacheStatus(windowHandle);

            if (CommonUtil.IgnoreStructureChangeEvent) return windowChanged || cacheStatus;

            var uiChanged = PageChangeHelper.IsUIChanged(windowHandle);
            
            return uiChanged || windowChanged || cacheStatus;
        }
    }
}
