/*
 * Answers a batch of element-find sub-requests against one window. Each sub-request is first tried
 * against a lookup cache, and any still unanswered is grouped by accessibility type and by whether
 * it is a display-selector flow, then passed to the finder for that type. For Java targets an
 * element tree walk can run before the finders do. Responses come back in the original request
 * order, with a 404 placeholder where none was produced. Cancellation makes the batch return null,
 * and any other exception makes it return a placeholder response for every sub-request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using CalbeFen.Win32;
using ZalsaNor.Interface;


namespace ZalsaNor
{
    public class MultiFinderRouterV2 : MultiFinderRouter
    {
        /// <summary>
        /// Single shared instance, created on first access to InstanceV2 and never replaced
        /// afterwards.
        /// </summary>
        private static MultiFinderRouterV2 instance = null;
        private static readonly Object Instancelock = new Object();
        protected double windowScaleFactor;

        private bool isCacheWalkActive = false;

        /// <summary>
        /// Private, so InstanceV2 is the only way to obtain an instance.
        /// </summary>
        private MultiFinderRouterV2() { }

        public static MultiFinderRouterV2 InstanceV2
        {
            get
            {
                // The null check and the creation both happen inside the lock, so two threads
                // calling at once cannot each build an instance.
                lock (Instancelock)
                {
                    if (instance == null )
                    {
                        instance = new MultiFinderRouterV2();
                    }
                    return instance;
                }
            }
        }


        /// <summary>
        /// The steps run in a fixed order: cache lookup fills versionMap with the requests still
        /// unanswered, an optional tree walk follows, and then the grouped requests are routed to
        /// finders. Requests answered from the cache skip the finders but still appear in the
        /// result, because the responses are built from the full multiFindRequest list.
        /// </summary>
        public ResponseV1[] GetElementsForMultiFind(string accessibilityType, Request request, List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, System.Threading.CancellationTokenSource cts)
        {

            // Times the whole batch, cache lookup and tree walk included, for the debug log below.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //SAPElementTreeCache & AutomationElementTreeCache are same instances. so we need to 
            //get the relevant element tree cache
            ElementTreeCache elementTreeCache = GetValidElementTreeCache(accessibilityType);

            System.Threading.CancellationToken token = cts.Token;

            try
            {
                // Outer key is the accessibility type and inner key is nonCSSRequest or
                // cssRequest, each holding the sub-requests a finder still has to resolve. Only
                // accessibilityType is ever added as an outer key here.
                var versionMap = new Dictionary<string, Dictionary<string, List<MultiFindRequest>>>();
                // Shared by the cache lookup and every finder call in this batch.
                var marksCache = new Dictionary<Object, MarksV1>();

                // Passing true lets stable requests be answered from the cache; any request
                // answered there gets its response set and is left out of versionMap.
                ReferCacheAndPopulateVersionMapForMultiFind(
                    multiFindRequest, accessibilityType,
                    marksCache, true, versionMap,
                    mainWindowHandle, token);

                // The walk runs only when all of these hold: the type is Java, the request is not
                // an editor request, isTreeWalkEnabled is false, and the cache itself allows a
                // walk for this window.
                if (CanTreeWalkForAccessibilityType(accessibilityType)
                    && !request.isEditor
                    && !request.isTreeWalkEnabled
                    && elementTreeCache.CanWalkElementTree(mainWindowHandle))
                {
                    try
                    {
                        elementTreeCache.WalkElementTree(mainWindowHandle, request.multifind_treewalk_gap, token);
                        // The counter is reset with the same gap value only after a walk completes
                        // without cancellation.
                        elementTreeCache.ResetCounterForNextTreeWalk(request.multifind_treewalk_gap);
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the counter is zeroed and the cache's walk-active flag
                        // is cleared before rethrowing. The new exception is caught by the outer
                        // handler, which makes the method return null.
                        elementTreeCache.SetCounter(0);
                        elementTreeCache.isCacheWalkActive = false;
                        Log.DebugFormat("Cancelling Tree Walk for {0} : token {1} and re-setting the counter to 0", CommonUtil._accessibility_type, token.GetHashCode());
                        throw new OperationCanceledException();
                    }
                }

                ResponseV1[] findFinalResponse = RouteFindRequestAndGetResponse(request
                    , multiFindRequest, marksCache, versionMap, mainWindowHandle, cts);

                sw.Stop();
                Log.DebugFormat("Total time taken for finding {0} STips/Beacons is {1} ms", multiFindRequest.Count, sw.ElapsedMilliseconds);
                return findFinalResponse;
            }
            catch (OperationCanceledException e)
            {
                // A cancelled batch yields null rather than partial results, even if some requests
                // were already answered from the cache.
                Log.Debug(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                Log.Warn(e.ToString());
                // Any other failure, for example from a finder, replaces the whole batch with
                // placeholder responses built from the sub-requests.
                return CommonUtil.DummyResponseForMultiFind(multiFindRequest);
            }
        }

        /// <summary>
        /// True only for Java accessibility types, so the tree walk above is limited to them.
        /// </summary>
        private bool CanTreeWalkForAccessibilityType(string accessibilityType)
        {
            if (AccesibilityUtil.IsJava(accessibilityType) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes the process-wide tree cache match the accessibility type: SAP GUI needs a
        /// SAPElementTreeCache and every other type needs an AutomationElementTreeCache. On a
        /// mismatch it reinitializes the cache for the type and fetches it again. The comparison is
        /// on the exact runtime type, so a subclass also counts as a mismatch.
        /// </summary>
        private ElementTreeCache GetValidElementTreeCache(string accessibilityType)
        {
            ElementTreeCache elementTreeCache = ElementTreeCache.GetElementTreeCache();

            if (AccesibilityUtil.IsSAPGUI(accessibilityType))
            {
                if (elementTreeCache.GetType() != typeof(SAPElementTreeCache))
                {
                    ElementTreeCache.InitializeTreeCache(accessibilityType);
                    elementTreeCache = ElementTreeCache.GetElementTreeCache();
                }
            }
            else if (elementTreeCache.GetType() != typeof(AutomationElementTreeCache))
            {
                ElementTreeCache.InitializeTreeCache(accessibilityType);
                elementTreeCache = ElementTreeCache.GetElementTreeCache();
            }

            return elementTreeCache;
        }

        #region initialize_and_populate_multifind_request
        /// <summary>
        /// Wraps each nested sub-request in input order, copying the parent's finder_request_id as
        /// transaction_id along with its window handle and process id. PopulateResponse later
        /// writes that transaction_id back into each response.
        /// </summary>
        public List<MultiFindRequest> InitializeAndGetMultiFindRequests(Request request, IntPtr mainWindowHandle, System.Threading.CancellationTokenSource cts)
        {
            List<MultiFindRequest> multifindRequests = new List<MultiFindRequest>();
            foreach (Request subRequestItem in request.multi_find_request)
            {
                multifindRequests.Add(new MultiFindRequest() { request = subRequestItem, transaction_id = request.finder_request_id, wnd_handle = request.wnd_handle, process_id = request.processId });
            }
            return multifindRequests;
        }
        #endregion

        #region createResponseForCache
        /// <summary>
        /// Builds the JSON returned for a find. It reads the target window's rectangle and show
        /// state, scales the rectangle, and attaches the marks unless the window is minimized. It
        /// then records the window handle and bounds and serializes without indentation.
        /// </summary>
        public string CreateResponseForCache(IntPtr hWnd,
            CalbeFen.Contract.Request request, List<MarksV1> marks, System.Threading.CancellationToken token)
        {
            int targetWindowType;
            NativeMethods.RECT windowRect;
            int width;
            int height;

            targetWindowType = CalbeFen.Win32.ScalingMethods.GetTargetWindowSize(hWnd, out windowRect, out width, out height);

            // When scaling is disabled, 0 is passed instead of the monitor's scale factor for
            // hWnd.
            CommonUtil.ScaleWindowRect(ref windowRect,
               CommonUtil.DisableScaleFactor ? 0 : CommonUtil.GetMonitorScaleFactor(hWnd));

            CalbeFen.Contract.ResponseV1 findResponse = new CalbeFen.Contract.ResponseV1
            {
                step = request.step,
                status = CalbeFen.TaldabexConstants.OK_200,
                flow_id = request.flow_id
            };
            // A minimized window causes the marks to be replaced with an empty list, while the
            // window bounds are still reported.
            if (targetWindowType != TaldabexConstants.WndTrigger.SW_SHOWMINIMIZED)
            {
                findResponse.marksHierarchy = marks;
            }
            else
            {
                findResponse.marksHierarchy = new List<CalbeFen.Contract.MarksV1>();
            }
            Log.DebugFormat("Creating Response for {0}:{1} for token:{2}", request.flow_id, request.step, token.GetHashCode());

            // Checked after the marks are chosen and before serialization, so a cancelled call
            // throws instead of returning JSON.
            token.ThrowIfCancellationRequested();
            findResponse.wnd_handle = hWnd.ToString();
            findResponse.RootBottom = windowRect.Bottom;
            findResponse.RootLeft = windowRect.Left;
            findResponse.RootRight = windowRect.Right;
            findResponse.RootTop = windowRect.Top;

            var result = Newtonsoft.Json.JsonConvert.SerializeObject(findResponse, Newtonsoft.Json.Formatting.None);
            Log.DebugFormat("serialized:{0}", result);
            return result;
        }
        #endregion

        #region PopulateResponse

        /// <summary>
        /// The output array runs parallel to the input list: slot i belongs to the i-th request.
        /// Stored responses are JSON strings that are deserialized and stamped with the request's
        /// transaction_id. A request with a null response gets a 404 placeholder with an empty
        /// message. Example: three requests where only the second is unanswered give [response,
        /// 404, response].
        /// </summary>
        public ResponseV1[] PopulateResponse(List<MultiFindRequest> multiFindRequest)
        {
            int i = 0;
            ResponseV1[] findFinalResponse = new ResponseV1[multiFindRequest.Count];

            foreach (MultiFindRequest mFindRequest in multiFindRequest)
            {
                if (mFindRequest.response != null)
                {
                    ResponseV1 response = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseV1>(mFindRequest.response);
                    response.finder_request_id = mFindRequest.transaction_id;
                    findFinalResponse[i] = response;
                }
                else
                {
                    findFinalResponse[i] = CommonUtil.DummyResponseObj(404, mFindRequest.request.step, mFindRequest.request.flow_id, "");
                }
                i++;
            }
            return findFinalResponse;
        }
        #endregion

        #region Execute_Finder
        /// <summary>
        /// For each accessibility type in versionMap it gets that type's finder.
        /// Non-display-selector requests are searched by type first, then display-selector requests
        /// by condition. PopulateResponse then reads the response of every request in the original
        /// list, including requests answered from the cache.
        /// </summary>
        private ResponseV1[] RouteFindRequestAndGetResponse(
            Request request, List<MultiFindRequest> multiFindRequest,
            Dictionary<Object, MarksV1> marksCache,
            Dictionary<string, Dictionary<string, List<MultiFindRequest>>> versionMap,
            IntPtr mainWindowHandle, System.Threading.CancellationTokenSource cts)
        {
            System.Threading.CancellationToken token = cts.Token;

            foreach (KeyValuePair<string, Dictionary<string, List<MultiFindRequest>>> verMap in versionMap)
            {
                IFinderV3 finder = FinderFactory.AutomationWrapperInstance(verMap.Key);
                Dictionary<string, List<MultiFindRequest>> reqMap = verMap.Value;
                if (reqMap.ContainsKey(nonCSSRequest))
                {
                    finder.FindAllElementsByTypeForMultiFind(reqMap[nonCSSRequest], mainWindowHandle, marksCache, request.isEditor, true, token);
                }
                if (reqMap.ContainsKey(cssRequest))
                {
                    finder.FindAllElementsByConditionForMultiFind(reqMap[cssRequest], mainWindowHandle, marksCache, request.isEditor, token);
                }
            }
            return PopulateResponse(multiFindRequest);
        }
        #endregion

        #region cache_relative
        /// <summary>
        /// For each request, the cache is consulted only when canReferCache is true, the request is
        /// marked stable, and the cache holds at least one entry. A request whose response is still
        /// null afterwards is added to versionMap under ver. Cancellation during a cache hit is
        /// rethrown to the caller.
        /// </summary>
        private void ReferCacheAndPopulateVersionMapForMultiFind(List<MultiFindRequest> multiFindRequest, string ver
            , Dictionary<Object, MarksV1> marksCache, bool canReferCache
            , Dictionary<string, Dictionary<string, List<MultiFindRequest>>> versionMap, IntPtr mainWindowHandle, System.Threading.CancellationToken token)
        {
            foreach (MultiFindRequest mfReq in multiFindRequest)
            {
                if (canReferCache && mfReq.request.is_element_stable
                    && ElementLookUpCacheForMultiFind.Instance._cacheForMultiFind != null
                    && ElementLookUpCacheForMultiFind.Instance._cacheForMultiFind.Count > 0)
                {
                    Log.DebugFormat("Looking up cache for the element for flow id {0} : step {1}", mfReq.request.flow_id, mfReq.request.step);
                    var elements = ElementLookUpCacheForMultiFind.Instance.GetAvailableCachedElement(mfReq);
                    // A cache miss evicts the entries of this transaction and content type cached
                    // for other flows, so a stale match is not offered again on the next call.
                    if (elements != null)
                    {
                        try
                        {
                            // An empty result from the finder leaves the response null, so a
                            // cached element that yields no information still falls through to the
                            // finder grouping below.
                            var visibilityCheck = string.Empty;
                            IFinderV3 finder = FinderFactory.AutomationWrapperInstance(ver);
                            visibilityCheck = finder.GenerateElementInformationForMultiFind(mainWindowHandle, elements, marksCache, mfReq, token);
                            if (visibilityCheck != string.Empty)
                            {
                                mfReq.response = visibilityCheck;
                            }
                            
                        }
                        catch (OperationCanceledException e)
                        {
                            Log.Debug(e);
                            throw new OperationCanceledException();
                        }
                        catch (Exception e)
                        {
                            Log.Warn(e);
                            // A failure while using a cached element stores a 500 placeholder as
                            // the response. The request then counts as answered and is not sent to
                            // a finder.
                            mfReq.response = CommonUtil.DummyResponse(TaldabexConstants.INTERNAL_ERROR_CODE_500, 
                                mfReq.request.step, mfReq.request.flow_id, TaldabexConstants.INTERNAL_ERROR, "");
                        }
                    }
                    else
                    {
                        Log.DebugFormat("Element Not Found in cache for flow id {0} : step {1}", mfReq.request.flow_id, mfReq.request.step);
                        ElementLookUpCacheForMultiFind.Instance.RemoveElementsFromCache(mfReq);
                    }
                }
                //only if it is not found in cache earlier, then populate versionmap
                if (mfReq.response == null)
                {
                    // The inner map for this type is created on first use and shared by all later
                    // requests in the loop.
                    Dictionary<string, List<MultiFindRequest>> reqMap = versionMap.ContainsKey(ver) ? versionMap[ver] : null;
                    if (reqMap == null)
                    {
                        reqMap = new Dictionary<string, List<MultiFindRequest>>();
                        versionMap.Add(ver, reqMap);
                    }

                    // Non-display-selector requests go under nonCSSRequest and display-selector
                    // requests under cssRequest. Example: uncached requests A and C with
                    // is_display_selector_flow false and B with it true give versionMap[ver] =
                    // {nonCSSRequest: [A, C], cssRequest: [B]}, keeping input order within each
                    // list.
                    if (!mfReq.request.is_display_selector_flow)
                    {
                        List<MultiFindRequest> reqList = versionMap[ver].ContainsKey(nonCSSRequest) ? versionMap[ver][nonCSSRequest] : null;
                        if (reqList == null)
                        {
                            reqList = new List<MultiFindRequest>();
                            reqMap.Add(nonCSSRequest, reqList);
                        }
                        reqList.Add(mfReq);
                    }
                    else if (mfReq.request.is_display_selector_flow)
                    {
                        List<MultiFindRequest> reqList = versionMap[ver].ContainsKey(cssRequest) ? versionMap[ver][cssRequest] : null;
                        if (reqList == null)
                        {
                            reqList = new List<MultiFindRequest>();
                            reqMap.Add(cssRequest, reqList);
                        }
                        reqList.Add(mfReq);
                    } 
                }
            }
        }
        #endregion
    }
}
