/*
 * Finds SAP GUI elements for the IFinderV3 contract, building on SAPFinder's search and mark
 * helpers. Each public entry point first sets inherited fields such as mainWindowHandle, request
 * and windowScaleFactor, which the base-class helpers then read. Single-element finds either
 * rebuild the answer from ElementLookupCacheV2, keyed by finder_request_id and lookup_id, or
 * search the window with FindAll. They return 404 when nothing matches and 500 on an exception.
 * Multi-find methods write serialized JSON into each MultiFindRequest.response, and segmentation
 * turns those strings back into a ResponseV1 array in request order. Each public finder method
 * records timing and element count with FinderObserver in a finally block.
 */
using System;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using System.Threading;
using CalbeFen.Observer;
using System.Diagnostics;
using System.Linq;
using ZalsaNor.Interface;
using Newtonsoft.Json;

namespace ZalsaNor.Finder
{
    /// <summary>
    /// Extends SAPFinder, whose fields mainWindowHandle, request, useTransactionCache and
    /// windowScaleFactor are overwritten by each entry point below.
    /// </summary>
    public class SapFinderV3 : SAPFinder, IFinderV3
    {
        /// <summary>
        /// Searches only beneath a cached container element. When lookup_id is zero or negative, or
        /// nothing is cached for it, the result list stays empty and the call returns 404.
        /// </summary>
        public ResponseV1 FindAllElementsByCondition(Request request, CancellationToken token)
        {
            Stopwatch perflogger = Stopwatch.StartNew();
            ResponseV1 response = null;
            int elementCount = 0;
            try
            {
                List<IUIElement> uiChildElements = new List<IUIElement>();
                var hWnd = new System.IntPtr(System.Convert.ToInt32(request.wnd_handle));
                mainWindowHandle = hWnd;
                this.request = request;
                useTransactionCache = true;
                // The scale is 1 when scaling is disabled, otherwise the factor of the monitor
                // that shows the window.
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1d : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
                if (request.lookup_id > 0 && ElementLookupCacheV2.Instance.GetElement(request.finder_request_id, request.lookup_id) != null)
                {
                    Log.Debug("Inside Cache if block");
                    // The cached entry is cast to SAPElement; any other type throws
                    // InvalidCastException, which the catch turns into a 500 response.
                    var sapElement = (SAPElement)ElementLookupCacheV2.Instance.GetElement(request.finder_request_id, request.lookup_id);
                    sapfewse.GuiComponent GuiComponent = ((ZalveliaSAPWrapper)sapElement.getElement()).getSAPElement();
                    var id = GuiComponent.Id;
                    var isContainer = GuiComponent.ContainerType;
                    // A component that is not a container has no children to search, so this ends
                    // at once with a 404 that names the lookup id.
                    if (!isContainer)
                    {
                        Log.WarnFormat("No element found for step {0}", request.step);
                        response = CommonUtil.DummyResponseObj(404, request.step, request.flow_id, "Elements are not found using condition with lookup id");
                        return response;
                    }
                    var children = ((sapfewse.GuiVContainer)GuiComponent).Children;
                    Log.DebugFormat("id {0} children length {1} isContainer {2} ", id, children.Length, isContainer);

                    // lookup_scope is read as a UI Automation TreeScope. Only Children and
                    // Descendants are searched; any other scope leaves the list empty and ends in
                    // 404.
                    TreeScope lookupscope = (TreeScope)request.lookup_scope;
                    Log.Debug("tree scope is : " + lookupscope.ToString());
                    if(lookupscope == TreeScope.TreeScope_Children)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            // With both automation_id and name empty, the loop stops at the first
                            // child, so a child search needs at least one of them to match
                            // anything.
                            if (string.IsNullOrEmpty(request.automation_id) && string.IsNullOrEmpty(request.name))
                            {
                                Log.Warn("No automation_id and name added for selector");
                                break;
                            }
                            // Each matching child is wrapped with GetZalveliaWrapper into an
                            // SAPElement, so the response builder gets the same element type as
                            // other searches.
                            if (doesElementMatch(request, children.ElementAt(i)))
                            {
                                var item = new ZalveliaSAPWrapper();
                                SAPCommonUtil.GetZalveliaWrapper(item, children.ElementAt(i));
                                Log.Debug("id for child element : " + children.ElementAt(i).Id);
                                uiChildElements.Add(new SAPElement(item));
                            }
                        }
                    } else if (lookupscope == TreeScope.TreeScope_Descendants)
                    {
                        Log.Debug("Looking for decendents");
                        // Descendant search reuses FindAll with the cached container as the root
                        // instead of the whole window.
                        uiChildElements = FindAll(request, hWnd, (sapfewse.GuiVContainer) GuiComponent);
                    }
                }
                if (uiChildElements == null || uiChildElements.Count == 0)
                {
                    Log.WarnFormat("No element found for step {0}", request.step);
                    response = CommonUtil.DummyResponseObj(404, request.step, request.flow_id, "Elements are not found using CSS selector[" + request.GetPropertiesShortView() + "]");
                    return response;
                }
                response = CreateResponseV1(hWnd, mainWindowHandle, request, uiChildElements);
                // elementCount is set only on success, so the observer records 0 for 404 and 500
                // outcomes.
                elementCount = uiChildElements.Count;
                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                response = CommonUtil.DummyResponseObj(500, request.step, request.flow_id, "Taldabex Player encountered an internal error. Please contact support for assistance");
                return response;
            }
            finally
            {
                perflogger.Stop();
                // Runs on every path, including the early 404 returns inside the try.
                FinderObserver.Instance.Record("desktop_get_element_by_condition", request, perflogger.Elapsed, nameof(FindAllElementsByCondition), 0, elementCount);
            }
        }

        /// <summary>
        /// Both by-type entry points delegate to FindByType, which returns every element it finds;
        /// they differ only in the method name recorded.
        /// </summary>
        public ResponseV1 FindAllElementsByType(Request request, CancellationToken token)
        {
            Stopwatch perflogger = Stopwatch.StartNew();
            int elementCount = 0;
            try
            {
                return FindByType(request, token, ref elementCount);
            }
            finally
            {
                perflogger.Stop();
                FinderObserver.Instance.Record("desktop_get_element_by_type", request, perflogger.Elapsed, nameof(FindAllElementsByType), 0, elementCount);
            }
        }

        public ResponseV1 FindFirstByType(Request request, CancellationToken token)
        {
            Stopwatch perflogger = Stopwatch.StartNew();
            int elementCount = 0;
            try
            {
                return FindByType(request, token, ref elementCount);
            }
            finally
            {
                perflogger.Stop();
                FinderObserver.Instance.Record("desktop_get_element_by_type", request, perflogger.Elapsed, nameof(FindFirstByType), 0, elementCount);
            }
        }

        /// <summary>
        /// Tries the cache first, then a full FindAll search. Returns 404 when nothing is found and
        /// 500 on an exception, never throwing to the caller.
        /// </summary>
        private ResponseV1 FindByType(Request request, CancellationToken token, ref int elementCount)
        {
            ResponseV1 response = null;
            try
            {
                Log.DebugFormat("Inside SAPFinderV3: wnd_handle = {0}", request.wnd_handle);
                var hWnd = new System.IntPtr(System.Convert.ToInt32(request.wnd_handle));
                Log.DebugFormat("Inside SAPFinderV3: currentWindowHandle = {0}", hWnd);
                
                mainWindowHandle = hWnd;
                this.request = request;
                useTransactionCache = true;
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1d : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
                Log.DebugFormat("Lookup id: {0} | is_element_stable : {1}", request.lookup_id, request.is_element_stable);
                
                // The cache is used only for a positive lookup_id on an element flagged stable. A
                // null from GetElementFromCache falls through to the full search.
                if (request.lookup_id > 0 && request.is_element_stable)
                {
                    response = GetElementFromCache(hWnd, request);
                    if (response != null)
                    {
                        elementCount = 1; // making elementCount =1 ; since cache hit
                        Log.Debug("Returning response from Cache");
                        return response;
                    }
                }
                var finalElements = FindAll(request, hWnd);
                // Counts the search result before the empty check, so a search that finds nothing
                // records 0.
                elementCount = finalElements?.Count ?? 0; 
                if (finalElements == null || finalElements.Count == 0)
                {
                    Log.WarnFormat("No element found for step {0}", request.step);
                    return CommonUtil.DummyResponseObj(404, request.step, request.flow_id, "Elements are not found using request parameters");
                }
                response = CreateResponseV1(hWnd, mainWindowHandle, request, finalElements);
                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return CommonUtil.DummyResponseObj(500, request.step, request.flow_id, "Taldabex Player encountered an internal error. Please contact support for assistance");
            }
        }

        /// <summary>
        /// Returns null when the element is not cached, when its rectangle is all zero, or when
        /// anything throws. A null tells FindByType to search again.
        /// </summary>
        private ResponseV1 GetElementFromCache(IntPtr hWnd, Request request)
        {
            try
            {
                Log.InfoFormat("looking up cache for element lookupid:{0} | transactionId:{1}", request.lookup_id, request.finder_request_id);
                var sapElement = ElementLookupCacheV2.Instance.GetElement(request.finder_request_id, request.lookup_id) as SAPElement;
                if (sapElement == null)
                {
                    Log.Debug("Element not found in Cache");
                    return null;
                }
                List<MarksV1> marks = new List<MarksV1>();
                Log.Debug("Taking from previous found element. step : " + request.step);
                // Two factors are passed to GetMarks: the window's scale factor from
                // GetScaleFactor and the monitor-based windowScaleFactor set earlier.
                double scaleFactor = CommonUtil.GetScaleFactor(hWnd);
                Log.InfoFormat("Current Scale Factor: {0}", scaleFactor.ToString());
                var markFromUIElement = sapElement.GetMarks(request, scaleFactor, windowScaleFactor);
                MarksV1 tmp_marks = AddToCache(sapElement, markFromUIElement);
                // A rectangle whose four edges are all 0 counts as stale, and the cached entry is
                // not used.
                if (tmp_marks.rect_bottom == 0 && tmp_marks.rect_left == 0 && tmp_marks.rect_right == 0 && tmp_marks.rect_top == 0)
                {
                    Log.Info("The Stored element has no bounding rectangle, need to re-find it");
                    return null;
                }
                // The mark is stamped with the request's lookup id so the response carries it
                // back.
                tmp_marks.lookup_id = request.lookup_id;
                marks.Add(tmp_marks);
                return BuildResponseForCacheEle(hWnd, request, marks);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception Caught: {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// CreateResponseForCache gets a default token, so this step cannot be cancelled; the
        /// identifying fields are then copied from the request onto the response.
        /// </summary>
        private ResponseV1 BuildResponseForCacheEle(IntPtr hWnd, Request request, List<MarksV1> marks)
        {
            ResponseV1 response = CreateResponseForCache(hWnd, request, marks, default(CancellationToken));
            response.finder_request_id = request.finder_request_id;
            response.processId = request.processId;
            response.wnd_handle = request.wnd_handle;
            Log.Debug("Response Created");
            
            return response;
        }

        /// <summary>
        /// In editor mode only the first request is searched and the list must not be empty, or
        /// indexing [0] throws. Otherwise automatic-CSS requests run first, then by-type lookups,
        /// and both share marksCache.
        /// </summary>
        public void FindAllElementsByTypeForMultiFind(
           List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
           Dictionary<object, MarksV1> marksCache, bool isEditor, bool isAutomaticCssSelectorRequest, CancellationToken token)
        {
            Stopwatch perflogger = Stopwatch.StartNew();
            int elementCount = 0;
            try
            {
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1d : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
                if (isEditor)
                {
                    // Cancellation is checked once before the editor search, not during it.
                    token.ThrowIfCancellationRequested();
                    List<IUIElement> uiChildElements = FindAll(multiFindRequest[0].request, mainWindowHandle);
                    elementCount = uiChildElements?.Count ?? 0;
                    string createdResponse = CreateResponse(
                       mainWindowHandle, multiFindRequest[0], uiChildElements,
                       marksCache, null, false, true, token);
                    // A null or empty result leaves the request's existing response untouched.
                    if (createdResponse != null && createdResponse != string.Empty)
                    {
                        multiFindRequest[0].response = createdResponse;
                    }
                }
                else
                {
                    FindElementsUsingAutomaticCssSelector(multiFindRequest, mainWindowHandle, marksCache, isAutomaticCssSelectorRequest, token);
                    FindElementsByType(multiFindRequest, marksCache, mainWindowHandle, isAutomaticCssSelectorRequest, token);
                }
            }
            finally
            {
                perflogger.Stop();
                // The recorded request is the inherited field, not an entry of multiFindRequest.
                FinderObserver.Instance.Record("desktop_get_elements_for_multifind", request, perflogger.Elapsed, nameof(FindAllElementsByTypeForMultiFind), 0, elementCount);
            }
        }

        /// <summary>
        /// Editor mode runs the segmentation evaluator and otherwise ExecuteAllCss. Both fill the
        /// caller's marksCache and write into each request's response.
        /// </summary>
        public void FindAllElementsByConditionForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, CancellationToken token)
        {
            var perflogger = Stopwatch.StartNew();
            int elementCount = 0;
            try
            {
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1d : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
                if (isEditor)
                {

                    ExecuteAllCssForSegmentation(multiFindRequest, mainWindowHandle, marksCache, token);
                }
                else
                {
                    ExecuteAllCss(multiFindRequest, mainWindowHandle, marksCache, token);
                }
            }
            finally
            {
                perflogger.Stop();
                FinderObserver.Instance.Record("desktop_get_elements_for_multifind", request, perflogger.Elapsed, nameof(FindAllElementsByConditionForMultiFind), 0, elementCount);
            }
        }

        /// <summary>
        /// Builds one cached response from previously found SAP components. Each mark is reused
        /// from marksCache by component object or computed and added. Marks with an all-zero
        /// rectangle are skipped, and the method returns null when none remain.
        /// </summary>
        public string GenerateElementInformationForMultiFind(IntPtr mainWindowHandle, List<object> cachedElement, Dictionary<object, MarksV1> marksCache, MultiFindRequest request, CancellationToken token)
        {
            string response = null;
            List<MarksV1> markList = new List<MarksV1>();
            MarksV1 mark = new MarksV1();
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1d : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
            double scaleFactor = CommonUtil.GetScaleFactor(mainWindowHandle);
            Log.Debug("Scalefactor is: " + scaleFactor.ToString());
            for (int i = 0; i < cachedElement.Count; i++)
            {
                // Every cached element is cast to GuiComponent; anything else throws
                // InvalidCastException to the caller.
                sapfewse.GuiComponent currentComponent = (sapfewse.GuiComponent)cachedElement[i];
                MarksV1 markFromUIElement = marksCache.ContainsKey(cachedElement[i]) ? marksCache[cachedElement[i]] : null;
                if (markFromUIElement == null)
                {
                    object type = GetSAPObjectType(currentComponent);
                    mark = GetMarks(type, scaleFactor, request);
                    marksCache.Add(cachedElement[i], mark);
                }
                else
                {
                    mark = markFromUIElement;
                }
                if(request.request.is_display_selector_flow && !string.IsNullOrEmpty(request.request.automation_id))
                {
                    // The mark is the same object stored in marksCache, so the overwritten
                    // automation_id is also seen by later lookups of this component.
                    mark.automation_id = request.request.automation_id;
                }
                if (mark.rect_bottom == 0 && mark.rect_left == 0 && mark.rect_right == 0 && mark.rect_top == 0)
                {
                    Log.Info("The Stored element has no bounding rectangle, need to re-find it for step : " + request.request.step);
                }
                else
                {
                    markList.Add(mark);
                }
            }
            if (markList.Count > 0)
            {
                // The router serializes the kept marks; the result is a string, not a ResponseV1.
                response = MultiFinderRouterV2.InstanceV2.CreateResponseForCache(mainWindowHandle, request.request, markList, token);
            }
            return response;
        }
        /// <summary>
        /// Uses a fresh marksCache per call, so no marks carry over between calls. The result has
        /// one entry per request, in request order. Example: three requests where the second has no
        /// response give [r1, 404 placeholder, r3]. Cancellation returns null; any other exception
        /// returns DummyResponseForMultiFind.
        /// </summary>
        public ResponseV1[] FindAllElementsByConditionForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, CancellationToken token)
        {
            var perflogger = Stopwatch.StartNew();
            int elementCount = 0;
            try
            {
                // A separate stopwatch times only the log message; perflogger feeds the observer.
                Stopwatch watch = new Stopwatch();
                watch.Start();
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1d : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
                   Dictionary<object, MarksV1> marksCache = new Dictionary<object, MarksV1>();
            
                ExecuteAllCssForSegmentation(multiFindRequest, mainWindowHandle, marksCache, token);
                var index = 0;
                var finalResponse = new ResponseV1[multiFindRequest.Count];
                
                foreach (var currentRequest in multiFindRequest)
                {
                    if (currentRequest.response != null)
                    {
                        // Each response string holds the serialized JSON written by the evaluator,
                        // so it is turned back into a ResponseV1 here.
                        finalResponse[index] = JsonConvert.DeserializeObject<ResponseV1>(currentRequest.response);
                    }
                    else
                    {
                        finalResponse[index] = CommonUtil.DummyResponseObj(404, currentRequest.request.step, currentRequest.request.flow_id);
                    }
                    index++;
                }
                watch.Stop();
                Log.InfoFormat($"Total time taken for evaluating {multiFindRequest.Count} CSS selectors for segmentation is {watch.ElapsedMilliseconds} ms");
                // Records the number of selectors evaluated, not the number of elements found.
                elementCount = multiFindRequest.Count;
                return finalResponse;
            }
            catch (OperationCanceledException ex)
            {
                Log.Debug(ex);
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn(ex);
                return CommonUtil.DummyResponseForMultiFind(multiFindRequest);
            }
            finally
            {
                perflogger.Stop();
                FinderObserver.Instance.Record("desktop_get_elements_for_multifind_segmentation", request, perflogger.Elapsed, nameof(FindAllElementsByConditionForSegmentation), 0, elementCount);
            }
        }

        #region PrivateMethods

        /// <summary>
        /// Picks out the automatic-CSS requests and evaluates them through the non-editor condition
        /// path. The same marksCache is later passed to FindElementsByType, and an empty selection
        /// returns at once.
        /// </summary>
        private void FindElementsUsingAutomaticCssSelector(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isAutomaticCssSelectorRequest, CancellationToken token)
        {
            List<MultiFindRequest> automaticCssRequests = GetAutomaticCssRequestsForMultiFind(multiFindRequest);
                        if (automaticCssRequests.Count == 0)
            {
                return;
            }
            FindAllElementsByConditionForMultiFind(automaticCssRequests, mainWindowHandle, marksCache, false, token);
        }
        #endregion
    }
}
