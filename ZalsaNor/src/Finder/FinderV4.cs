/*
 * Finds UI Automation elements for desktop automation steps, one request at a time or as batches
 * of multi-find requests, and turns the hits into ResponseV1 objects. A search first tries
 * automatic or explicit CSS selectors through the window's shadow UI cache. It repeats CSS passes
 * for OR-based selectors until MultiFinderRouter reports no requests left, then falls back to a
 * per-step strategy search, a FindFirst by name and control type, or a traversal path. Batch
 * methods keep their results on the requests: a step's response is null while not found, JSON when
 * found, and a serialized 404 dummy after the batch fallback gives up. Many steps call
 * SetBaseVariables first and read the inherited request, mainWindowHandle and windowScaleFactor
 * fields, so call order matters. The main entry points time themselves and report the algorithms
 * used, collected in a FinderTraceData, to FinderObserver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using CalbeFen.Observer;
using ZalsaNor.Finder.Helper;
using ZalsaNor.Finder.Shadowui;
using ZalsaNor.Finder.Strategy;
using ZalsaNor.Interface;
using UIAutomationClient;

namespace ZalsaNor.Finder
{
    /// <summary>
    /// Extends FinderV3 and lists IFinderV3 again; the methods here put CSS routing and fallbacks
    /// in front of the base searches and hand requests that do not qualify to the base class
    /// unchanged.
    /// </summary>
    public class FinderV4 : FinderV3, IFinderV3
    {
        public ResponseV1 FindAllElementsByType(Request request, CancellationToken token)
        {
            Stopwatch executionStopWatch = Stopwatch.StartNew(); //stopwatch to record time
            Log.DebugFormat("FindAllElementsByType : Request id {0} Start", request.finder_request_id);
            // Cancellation is checked before any automation call, so a cancelled request throws
            // OperationCanceledException without touching the UI tree.
            token.ThrowIfCancellationRequested();

            // Automatic selectors are skipped in the display-selector flow. A null result means no
            // automatic selector step produced a status 200 response, and the search continues
            // with the paths below.
            if (request.isAutomaticCssSelectorRequest && !request.is_display_selector_flow)
            {
                ResponseV1 responseFromAutomaticCss = FindElementsUsingAutomatedCss(request, token);
                if (responseFromAutomaticCss != null)
                {
                    executionStopWatch.Stop();
                    Log.DebugFormat("FindAllElementsByType : Request id {0} found via automatic CSS selector. Total time taken {1} ms", request.finder_request_id, executionStopWatch.ElapsedMilliseconds);
                    // hWnd is not computed yet on this path, so the handle is converted again
                    // here. FindElementsUsingAutomatedCss runs the batch condition search, which
                    // records its own observer entry, so this path produces two records.
                    FinderObserver.Instance.Record("desktop_get_element_by_type", request, executionStopWatch.Elapsed, "AutomaticCSS", ShadowUIManager.GetFor(new IntPtr(Convert.ToInt32(request.wnd_handle))).ElementsCount, responseFromAutomaticCss?.marksHierarchy?.Count ?? default);
                    return responseFromAutomaticCss;
                }
            }

            // wnd_handle must convert to a 32-bit integer; Convert.ToInt32 throws for a value
            // outside that range, and the same conversion is repeated elsewhere in this class.
            IntPtr hWnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
            IShadowUI instanceOfShadowUI = ShadowUIManager.GetFor(hWnd);
            // Sets the inherited per-request state before any of the branches below, so the base
            // FinderV3 call and the strategy search both see this request.
            SetBaseVariables(request, hWnd);

            if (request.isDelayNeeded)
            {
                // A fixed 200 ms pause, only when the request asks for it; it blocks the calling
                // thread and does not observe the token.
                Thread.Sleep(200);
            }

            // Display-selector requests without an explicit CSS request go to FinderV3 unchanged,
            // and none of the fallbacks below run for them.
            if (request.is_display_selector_flow && request.cssRequest == null)
            {
                ResponseV1 responseFromFinderV3 = base.FindAllElementsByType(request, token);
                executionStopWatch.Stop();
                FinderObserver.Instance.Record("desktop_get_element_by_type", request, executionStopWatch.Elapsed, "FinderV3", ShadowUIManager.GetFor(hWnd).ElementsCount, responseFromFinderV3?.marksHierarchy?.Count ?? default);
                Log.DebugFormat("FindAllElementsByType : Request id {0} found via FinderV3. Total time taken {1} ms", request.finder_request_id, executionStopWatch.ElapsedMilliseconds);
                return responseFromFinderV3;
            }

            // The strategy chosen for the request's client application does the search; the value
            // 50 is passed through as given.
            List<IUIAutomationElement> uiElements = ClientApplication.GetFinder(request).FindElements(request, token, 50);
            if (uiElements != null && uiElements.Count > 0)
            {
                // Marks are built with the second argument true here, while the batch paths pass
                // false.
                List<MarksV1> uiElementsPropertiesMarks = WalkThroughCollection(uiElements, true, AutomationUtil.GetAutomation(), false, token);
                ResponseV1 responseFromNormalFinder = CreateResponse(hWnd, request, uiElementsPropertiesMarks);
                executionStopWatch.Stop();
                FinderObserver.Instance.Record("desktop_get_element_by_type", request, executionStopWatch.Elapsed, "Default", ShadowUIManager.GetFor(hWnd).ElementsCount, uiElements.Count);
                Log.DebugFormat("FindAllElementsByType : Request id {0} found via normal finder. Total time taken {1} ms", request.finder_request_id, executionStopWatch.ElapsedMilliseconds);
                return responseFromNormalFinder;
            }

            // This 404 is the result when the step is not new for this window and
            // ShouldFallbackAndPopulate also says no; in that case no fallback and no cache
            // population start.
            ResponseV1 response = CommonUtil.DummyResponseObj(404, request.step, request.flow_id, "Elements are not found in cache using request parameters");
            
            if(PageChangeHelper.IsNewStep(hWnd, request.step) || ShadowUIManager.ShouldFallbackAndPopulate(hWnd))
            {
                FinderTraceData finderTraceData = new FinderTraceData();
                // The fallback replaces the 404 and fills finderTraceData, whose algorithm list
                // and found count then go into the observer record.
                response = FinderFallBack(request, hWnd, token, instanceOfShadowUI, finderTraceData);
                executionStopWatch.Stop();
                FinderObserver.Instance.Record("desktop_get_element_by_type", request, executionStopWatch.Elapsed, finderTraceData.Algorithm, ShadowUIManager.GetFor(hWnd).ElementsCount, finderTraceData.FoundElementCount);
                Log.DebugFormat("FindAllElementsByType : Request id {0} via fallback. Total time taken {1} ms", request.finder_request_id, executionStopWatch.ElapsedMilliseconds);
            }
            return response;
        }

        /// <summary>
        /// Declared with new, so a caller holding the object as FinderV3 reaches the base method
        /// and skips the CSS routing; only calls that resolve to FinderV4 get it.
        /// </summary>
        public new ResponseV1 FindFirstByType(Request request, CancellationToken token)
        {
            if (request.cssRequest != null)
            {
                // A request with a CSS request always takes the full search, which can return
                // every match rather than only the first.
                return FindAllElementsByType(request, token);
            }

            return base.FindFirstByType(request, token);
        }

        /// <summary>
        /// Returns nothing: each MultiFindRequest gets its own response field filled by the search
        /// path chosen below.
        /// </summary>
        public void FindAllElementsByTypeForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, bool isAutomaticCssSelectorRequest, CancellationToken token)
        {
            FinderTraceData finderTraceData = new FinderTraceData();
            Stopwatch stopWatch = Stopwatch.StartNew();
            Log.Debug("FindAllElementsByTypeForMultiFind : Start");

            // The scale factor is 1 when scaling is disabled, otherwise the monitor's factor for
            // the main window; it is set before the search so marks creation uses it.
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : (CommonUtil.GetMonitorScaleFactor(mainWindowHandle));
            IUIAutomationElement automationRootElement = AutomationUtil.GetAutomationRootElement();

            token.ThrowIfCancellationRequested();

            if (isEditor)
            {
                // The editor path uses the base FindAll over all descendants of the automation
                // root and does not receive finderTraceData, so its record carries only what that
                // object holds from construction.
                FindAll(multiFindRequest, marksCache, mainWindowHandle, automationRootElement, TreeScope.TreeScope_Descendants, false, token);
            }
            else
            {
                FindElementsByType(multiFindRequest, marksCache, mainWindowHandle, isAutomaticCssSelectorRequest, token, finderTraceData);
            }

            stopWatch.Stop();
            // The first request stands in for the whole batch in the record; with an empty list
            // null is passed.
            FinderObserver.Instance.Record("desktop_get_elements_for_multifind", multiFindRequest.Count > 0 ? multiFindRequest[0].request : null, stopWatch.Elapsed, finderTraceData.Algorithm, ShadowUIManager.GetFor(mainWindowHandle).ElementsCount, finderTraceData.FoundElementCount);
        }

        // Find Method: For finding all elementsProperty
        protected void FindElementsByType(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache, IntPtr mainWindowHandle, bool isAutomaticCssSelectorRequest, CancellationToken token, FinderTraceData finderTraceData)
        {
            // Set together with each entry added to notFoundRequests; it gates the background
            // population at the end.
            bool isAnyElementNotFound = false;
            List<MultiFindRequest> notFoundRequests = new List<MultiFindRequest>();
            bool didDirectCssSelectorStepsFound = false;
            // A copy, so adding and removing steps here leaves the caller's list intact.
            List<MultiFindRequest> requestsToBeFoundByShadowUI = new List<MultiFindRequest>(multiFindRequest);

            if (isAutomaticCssSelectorRequest)
            {
                token.ThrowIfCancellationRequested();
                // One wrapper per step that carries automated_css_selectors, in step order; steps
                // without selectors get none.
                List<MultiFindRequest> automaticCssRequests = GetAutomaticCssRequestsForMultiFind(multiFindRequest);
                var orBasedCssRequestMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFindRequest);
                int iterationNumber = 0;
                // The first not-found list is taken from the wrappers before the first CSS pass
                // below runs. Each later pass works only on what the router returns for the
                // current iteration number and the OR mapping.
                List<MultiFindRequest> remainingRequests = MultiFinderRouter.Instance.GetNotFoundRequests(automaticCssRequests, iterationNumber, orBasedCssRequestMapping);
                didDirectCssSelectorStepsFound = FindUsingCssAndProcessElements(automaticCssRequests, mainWindowHandle, finderTraceData, token);
                while (remainingRequests.Count > 0)
                {
                    // Overwritten on every pass, so only the last pass decides whether the
                    // strategy search below is forced.
                    didDirectCssSelectorStepsFound = FindUsingCssAndProcessElements(remainingRequests, mainWindowHandle, finderTraceData, token);
                    iterationNumber++;
                    remainingRequests = MultiFinderRouter.Instance.GetNotFoundRequests(remainingRequests, iterationNumber, orBasedCssRequestMapping);
                }

                // A step found by its automatic selectors takes that answer and is not searched
                // again. The automatic requests are in the order of the steps that carry selectors.
                List<MultiFindRequest> requestsWithSelectors = multiFindRequest.Where(r => r.request.automated_css_selectors != null).ToList();
                // Example: steps A (selectors), B (none), C (selectors) give wrappers [A', C'] and
                // requestsWithSelectors [A, C], so i = 1 pairs C' with C. The pairing holds only
                // while both lists come from the same filter.
                for (int i = 0; i < automaticCssRequests.Count; i++)
                {
                    MultiFindRequest req = automaticCssRequests[i];
                    if (string.IsNullOrEmpty(req.response))
                    {
                        // The unanswered wrapper itself is appended, and its request is the
                        // selector request; the original step also stays in the list.
                        requestsToBeFoundByShadowUI.Add(req);
                    }
                    else
                    {
                        // The JSON from the wrapper is copied onto the original step, and that
                        // step is dropped from the strategy list.
                        requestsWithSelectors[i].response = req.response;
                        requestsToBeFoundByShadowUI.Remove(requestsWithSelectors[i]);
                    }
                }
            }

            // The per-step strategy search runs when automatic CSS was not requested, when any
            // CSS step in the last pass came back empty, or when steps are left that automatic CSS
            // did not answer.
            if (!isAutomaticCssSelectorRequest || !didDirectCssSelectorStepsFound || requestsToBeFoundByShadowUI.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                foreach (var req in requestsToBeFoundByShadowUI)
                {
                    ElementFinderStrategy finderStrategy = ClientApplication.GetFinder(req.request);
                    // These four strategy types search with their own FindElements; every other
                    // strategy queries the window's shadow UI cache.
                    bool useCustomStrategy = finderStrategy is BrariliaFinderStrategy || finderStrategy is AlnevanFinderStrategy || finderStrategy is MSTeamsFinderStrategy || finderStrategy is CornerstoneFinderStrategy;

                    token.ThrowIfCancellationRequested();
                    List<IUIAutomationElement> uiElements = useCustomStrategy ? FindElementsByTypeCustomStrategy(finderStrategy, req, token) : FindElementsByTypeShadowUIStrategy(req, mainWindowHandle, token);

                    // Found steps get marks built with isValidationTip from their own request and
                    // a serialized response stored on the step.
                    if (uiElements.Count > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        bool isValidationTip = req.request.isValidationTip;
                        List<MarksV1> marksCollection = WalkThroughCollection(uiElements, false, AutomationUtil.GetAutomation(), isValidationTip, token);
                        ResponseV1 responseObj = CreateResponse(mainWindowHandle, req.request, marksCollection);

                        req.response = JsonConvert.SerializeObject(responseObj);
                        // Adds one per found step, whereas the CSS paths add the element count: a
                        // step matching 3 elements adds 1 here but 3 under DirectCSS.
                        finderTraceData.FoundElementCount++;
                        SetAlgorithmInFinderTraceData(finderTraceData, req.request.step, "Default");
                    }
                    else
                    {
                        isAnyElementNotFound = true;
                        notFoundRequests.Add(req);
                    }
                }

                // The batch fallback tries traversal paths and writes a 404 dummy for each step it
                // still cannot find, so every step that reaches it ends with a response.
                if (notFoundRequests.Count > 0)
                {
                    FinderFallBackForMultifind(notFoundRequests, token, finderTraceData);
                }

                // The background population starts only when some step was missed in this loop and
                // the manager allows it for this window.
                if (isAnyElementNotFound && ShadowUIManager.ShouldFallbackAndPopulate(mainWindowHandle))
                {
                    ShadowUIManager.RunPopulateShadowUIThread(mainWindowHandle, token, false);
                }
            }
        }

        private void SetAlgorithmInFinderTraceData(FinderTraceData finderTraceData, int step, string algorithm)
        {
            // Builds a comma-separated list: after step 3 DirectCSS and step 5 Default it reads
            // "Step 3: DirectCSS,Step 5: Default". The first entry gets no leading comma only if
            // Algorithm starts as string.Empty.
            if (finderTraceData.Algorithm != string.Empty)
            {
                finderTraceData.Algorithm += ",";
            }
            finderTraceData.Algorithm += "Step " + step + ": " + algorithm;
        }

        private List<IUIAutomationElement> FindElementsByTypeShadowUIStrategy(MultiFindRequest req, IntPtr hwnd, CancellationToken token)
        {
            // Sets the inherited state for this step before the query is built from it, because
            // several steps of a batch share one finder instance.
            SetBaseVariables(req.request, hwnd);
            FinderQueryData finderQueryData = ShadowUIUtil.GetFinderQuery(req.request);
            IShadowUI instanceOfShadowUI = ShadowUIManager.GetFor(hwnd);

            return instanceOfShadowUI.Find(finderQueryData);
        }

        private List<IUIAutomationElement> FindElementsByTypeCustomStrategy(ElementFinderStrategy finderStrategy, MultiFindRequest req, CancellationToken token)
        {
            // Copies the entry's wnd_handle onto the request object, which changes the caller's
            // request, and points the inherited request field at it before the strategy runs.
            req.request.wnd_handle = req.wnd_handle;
            request = req.request;
            return finderStrategy.FindElements(req.request, token, 50);
        }

        // Find Method: For finding all elementsProperty
        public void FindAllElementsByConditionForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, CancellationToken token)
        {
            // Resolves a batch purely by CSS selectors and writes the results onto each request;
            // only steps still without a response after all passes go to the traversal-path
            // fallback.
            FinderTraceData finderTraceData = new FinderTraceData();
            Log.Debug("FindAllElementsByConditionForMultiFind : Start");
            Stopwatch stopWatch = Stopwatch.StartNew();
            List<MultiFindRequest> notFoundRequests = new List<MultiFindRequest>();

            var orBasedCssRequestMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFindRequest);
            token.ThrowIfCancellationRequested();
            // The first pass covers every request; later passes cover only the requests the router
            // reports as not found for each OR iteration.
            bool didDirectCssSelectorStepsFound = FindUsingCssAndProcessElements(multiFindRequest, mainWindowHandle, finderTraceData, token);

            int iterationNumber = 0;
            List<MultiFindRequest> remainingRequests = MultiFinderRouter.Instance.GetNotFoundRequests(multiFindRequest, iterationNumber, orBasedCssRequestMapping);
            while (remainingRequests.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                didDirectCssSelectorStepsFound = FindUsingCssAndProcessElements(remainingRequests, mainWindowHandle, finderTraceData, token);
                iterationNumber++;
                remainingRequests = MultiFinderRouter.Instance.GetNotFoundRequests(remainingRequests, iterationNumber, orBasedCssRequestMapping);
            }

            // Counts are taken after the CSS passes and before the fallback, so they show what CSS
            // alone found.
            int requests = 0;
            int foundRequests = 0;
            foreach (MultiFindRequest req in multiFindRequest)
            {
                requests++;
                if (req.response == null)
                {
                    notFoundRequests.Add(req);
                }
                else
                {
                    foundRequests++;
                }
            }
            Log.DebugFormat(
                "Lookup completed and found elements for {0} out of {1} requests for Multifind request using condition",
                foundRequests,
                requests);

            if (notFoundRequests.Count > 0)
            {
                FinderFallBackForMultifind(notFoundRequests, token, finderTraceData);
            }

            // Only the last CSS pass decides here, so population starts when that pass missed any
            // step and the manager allows it.
            if(!didDirectCssSelectorStepsFound && ShadowUIManager.ShouldFallbackAndPopulate(mainWindowHandle))
            {
                ShadowUIManager.RunPopulateShadowUIThread(mainWindowHandle, token, false);
            }

            stopWatch.Stop();

            // Recorded after the fallback, so the found count includes traversal-path hits.
            FinderObserver.Instance.Record("desktop_get_element_by_condition", multiFindRequest.Count > 0 ? multiFindRequest[0].request : null, stopWatch.Elapsed, finderTraceData.Algorithm, ShadowUIManager.GetFor(mainWindowHandle).ElementsCount, finderTraceData.FoundElementCount);
            Log.DebugFormat("FindAllElementsByConditionForMultiFind : End. Total time taken {0} ms", stopWatch.ElapsedMilliseconds);
        }

        private List<MultiFindRequest> GetAutomaticCssRequestsForMultiFind(List<MultiFindRequest> multiFindRequest)
        {
            List<MultiFindRequest> cssRequests = new List<MultiFindRequest>();

            foreach (MultiFindRequest multiFindRequestObj in multiFindRequest)
            {
                // Steps without automatic selectors are skipped, so the result can be shorter than
                // the input but keeps step order.
                if (multiFindRequestObj.request.automated_css_selectors == null)
                {
                    continue;
                }

                // The wrapper carries the automatic selector request and takes finder_request_id
                // as its transaction id, plus the step's window handle and process id.
                cssRequests.Add(new MultiFindRequest
                {
                    request = multiFindRequestObj.request.automated_css_selectors,
                    transaction_id = multiFindRequestObj.request.finder_request_id,
                    wnd_handle = multiFindRequestObj.request.wnd_handle,
                    process_id = multiFindRequestObj.request.processId
                });
            }

            return cssRequests;
        }

        // Find Method: For finding all elementsProperty
        public ResponseV1[] FindAllElementsByConditionForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, CancellationToken token)
        {
            // watch: start timer
            FinderTraceData finderTraceData = new FinderTraceData();
            Stopwatch stopwatch = Stopwatch.StartNew();
            // requestCount counts every request and is also the write index into response, so the
            // output order matches the input order. foundCount counts only the found ones.
            int requestCount = 0;
            // requestCount counts every request and is also the write index into response, so the
            // output order matches the input order; foundCount counts only the found ones.
            int foundCount = 0;
            // evaluating all css directly in finder 4
            try
            {
                Log.Debug("FindAllElementsByConditionForSegmentation : Start");
                // Set before the CSS passes so marks built for found steps use the current monitor
                // scale.
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : (CommonUtil.GetMonitorScaleFactor(mainWindowHandle));
                IUIAutomationElement automationRootElement = AutomationUtil.GetAutomationRootElement();
                ExecuteAllCssForSegmentation(multiFindRequest, mainWindowHandle, automationRootElement, TreeScope.TreeScope_Descendants, finderTraceData, token);

                // One slot per request; every slot is filled below, with either the found response
                // or a 404 dummy.
                ResponseV1[] response = new ResponseV1[multiFindRequest.Count];
                // Read once and used only in the log line for missing steps.
                string currentWindowTitle = CommonUtil.GetWindowTitle(mainWindowHandle);
                foreach (var req in multiFindRequest)
                {
                    if (req.response != null)
                    {
                        // response not null, that means element found
                        response[requestCount] = JsonConvert.DeserializeObject<ResponseV1>(req.response);
                        foundCount++;
                    }
                    else
                    {
                        SetAlgorithmInFinderTraceData(finderTraceData, req.request.step, "DummyResponse");
                        string reason = "CSS selector element not found";
                        Log.DebugFormat("[Widget] step: {0}, flowId: {1}, element: [{2}], window handle: {3}, current window title: {4}, reason: {5}", req.request.step, req.request.flow_id, req.request.GetPropertiesShortView(), mainWindowHandle, currentWindowTitle, reason);
                        // Missing steps get a 404 dummy for their own step and flow id, so the
                        // caller always gets an array as long as the request list.
                        response[requestCount] = CommonUtil.DummyResponseObj(404, req.request.step, req.request.flow_id);
                    }
                    requestCount++;
                }
                
                Log.DebugFormat("Lookup completed and found elements for {0} out of {1} requests for segmentation evaluation", foundCount, requestCount);
                return response;
            }
            catch (OperationCanceledException ex)
            {
                Log.Debug(ex);
                // Cancellation returns null, not an array of 404s, so callers must treat null
                // apart from a not-found result. This catch must stay before the general one,
                // which would otherwise take it.
                return null;
            }
            catch (Exception exp)
            {
                Log.Debug(exp);
                // Any other failure gives every request a dummy response rather than throwing.
                return CommonUtil.DummyResponseForMultiFind(multiFindRequest);
            }
            finally
            {
                // The finally block records the batch even after a cancellation or an exception,
                // using whatever trace data was collected up to that point.
                stopwatch.Stop();
                FinderObserver.Instance.Record("desktop_get_elements_for_multifind_segmentation", multiFindRequest.Count > 0 ? multiFindRequest[0].request : null, stopwatch.Elapsed, finderTraceData.Algorithm, ShadowUIManager.GetFor(mainWindowHandle).ElementsCount, finderTraceData.FoundElementCount);
                Log.DebugFormat("FindAllElementsByConditionForSegmentation : End. Total time taken {0} ms", stopwatch.ElapsedMilliseconds);
            }
        }

        internal static bool IsFinalResult(Request request)
        {
            // True only when the request carries an explicit CSS request.
            return request.cssRequest != null;
        }

        public void ExecuteAllCssForSegmentation(List<MultiFindRequest> multiFind, IntPtr mainWindowHandle, IUIAutomationElement element, TreeScope treeScope, FinderTraceData finderTraceData, CancellationToken token = default(CancellationToken))
        {
            // Starts the shadow UI population before the CSS passes; this is the only call in the
            // class that passes true, the others pass false.
            ShadowUIManager.RunPopulateShadowUIThread(mainWindowHandle, token, true);

            var orBasedCssRequestMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFind);
            token.ThrowIfCancellationRequested();
            // The pass result is ignored; the outcome lives on each request's response field.
            FindUsingCssAndProcessElements(multiFind, mainWindowHandle, finderTraceData, token);

            int iterationNumber = 0;
            List<MultiFindRequest> remainingRequests = MultiFinderRouter.Instance.GetNotFoundRequests(multiFind, iterationNumber, orBasedCssRequestMapping);
            while (remainingRequests.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Log.DebugFormat("Found {0} steps with no response and OR based CSS selectors", remainingRequests.Count);
                FindUsingCssAndProcessElements(remainingRequests, mainWindowHandle, finderTraceData, token);
                iterationNumber++;
                remainingRequests = MultiFinderRouter.Instance.GetNotFoundRequests(remainingRequests, iterationNumber, orBasedCssRequestMapping);
            }
        }

        public ResponseV1 FindAllElementsByCondition(Request request, CancellationToken token)
        {
            // Hands the request to FinderV3 unchanged.
            return base.FindAllElementsByCondition(request, token);
        }

        public ResponseV1 FinderFallBack(Request request, IntPtr mainWindowHandle, CancellationToken token, IShadowUI instanceOfShadowUI, FinderTraceData finderTraceData)
        {
            IUIAutomation automation = AutomationUtil.GetAutomation();
            // The name-based FindFirst is tried outside the display-selector flow, and only when
            // names are marked reliable globally or the request comes from the editor.
            if (!request.is_display_selector_flow && (CommonUtil.IsNamePropertyReliable || request.isEditor))
            {
                Log.DebugFormat("Finding element using FindFirst for element {0}", request.name);
                IUIAutomationElement foundElement = FindFirstMatchingElement(request);
                if (foundElement != null)
                {
                    finderTraceData.FoundElementCount++;
                    SetAlgorithmInFinderTraceData(finderTraceData, request.step, "FindFirstMatchingElement");
                    Log.DebugFormat("lookup completed and found element by FindFirst for token {0} and step {1}. Starting marks creation", token.GetHashCode(), request.step);
                    // Registers the element with the window's shadow UI under its runtime id
                    // before marks are built.
                    instanceOfShadowUI.Add(foundElement, foundElement.GetRuntimeId());
                    List<MarksV1> marksCollection = WalkThroughCollection(new List<IUIAutomationElement>(){ foundElement }, true, automation, false, token);
                    return GetResponseAndStartCachePopulation(request, mainWindowHandle, marksCollection, token);
                }
            }

            // Unlike the batch fallback, this traversal-path attempt does not check
            // CommonUtil.UseTraversalPath.
            if (request.traversal_path != null && !request.is_display_selector_flow)
            {
                Log.DebugFormat("Finding element by traversal path {0}", request.traversal_path);
                IUIAutomationElement foundElement = ElementTraversalPathExtractor.FindElementByTraversal(request, new IntPtr(Convert.ToInt32(request.wnd_handle)));
                if (foundElement != null)
                {
                    finderTraceData.FoundElementCount++;
                    SetAlgorithmInFinderTraceData(finderTraceData, request.step, "FindElementByTraversal");
                    instanceOfShadowUI.Add(foundElement, foundElement.GetRuntimeId());
                    Log.DebugFormat("lookup completed and found 1 elements by traversal path for token {0} and step {1}. Starting marks creation", token.GetHashCode(), request.step);
                    List<MarksV1> marksCollection = WalkThroughCollection(new List<IUIAutomationElement>(){ foundElement }, true, automation, false, token);
                    return GetResponseAndStartCachePopulation(request, mainWindowHandle, marksCollection, token);
                }
            }
            
            // When neither fallback finds the element, population still starts before the 404 is
            // returned.
            ShadowUIManager.RunPopulateShadowUIThread(mainWindowHandle, token, false);
            return CommonUtil.DummyResponseObj(404, request.step, request.flow_id, "Elements are not found using request parameters with any fallback");
        }

        private ResponseV1 GetResponseAndStartCachePopulation(Request request, IntPtr mainWindowHandle, List<MarksV1> uiElementsPropertiesMarks, CancellationToken token)
        {
            // The response is built from the marks already taken, and only then is population
            // started; the response is returned however population goes.
            ResponseV1 response = CreateResponse(mainWindowHandle, request, uiElementsPropertiesMarks);
            ShadowUIManager.RunPopulateShadowUIThread(mainWindowHandle, token, false);

            return response;
        }

        private static IUIAutomationElement FindFirstMatchingElement(Request request)
        {
            IUIAutomationElement foundElement = null;
            // An empty or null name returns null at once, without any automation call.
            if (string.IsNullOrEmpty(request.name))
            {
                return foundElement;
            }

            IUIAutomation automation = AutomationUtil.GetAutomation();
            // If the window has no root element, no search runs and nothing is reported to
            // IPCObserver.
            IUIAutomationElement hwndElement = AutomationUtil.GetRootElement(new IntPtr(Convert.ToInt32(request.wnd_handle)));
            if (hwndElement != null)
            {
                var sw = Stopwatch.StartNew();
                List<IUIAutomationCondition> conditionList = new List<IUIAutomationCondition>
                {
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, request.control_type_id),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, request.name)
                };

                // Both conditions must hold, control type and exact name, and only the first
                // descendant that matches is returned.
                foundElement = hwndElement.FindFirst(TreeScope.TreeScope_Descendants, automation.CreateAndConditionFromArray(conditionList.ToArray()));
                sw.Stop();
                IPCObserver.Instance.Process(sw.Elapsed, "FindFirstMatchingElement");
            }

            return foundElement;
        }

        public void FinderFallBackForMultifind(List<MultiFindRequest> multiFindRequestCollection, CancellationToken token, FinderTraceData finderTraceData)
        {
            // Uses the inherited mainWindowHandle field, not a parameter, so it acts on whatever
            // window that field holds when the method is called.
            IShadowUI instanceOfShadowUI = ShadowUIManager.GetFor(mainWindowHandle);

            foreach (MultiFindRequest multiFindRequest in multiFindRequestCollection)
            {
                token.ThrowIfCancellationRequested();
                IUIAutomationElement foundElement = null;
                // A traversal is tried only when traversal paths are enabled globally, the step
                // has one, and it is not in the display-selector flow.
                if (CommonUtil.UseTraversalPath && multiFindRequest.request.traversal_path != null && !multiFindRequest.request.is_display_selector_flow)
                {
                    Log.DebugFormat("Finding element by traversal path {0} for multifind request", multiFindRequest.request.traversal_path);
                    // The handle comes from the multi-find entry's wnd_handle, not from the
                    // request's.
                    foundElement = ElementTraversalPathExtractor.FindElementByTraversal(multiFindRequest.request, new IntPtr(Convert.ToInt32(multiFindRequest.wnd_handle)));
                }

                if (foundElement != null)
                {
                    finderTraceData.FoundElementCount++;
                    SetAlgorithmInFinderTraceData(finderTraceData, multiFindRequest.request.step, "TraversalPath");
                    instanceOfShadowUI.Add(foundElement, foundElement.GetRuntimeId());
                    Log.DebugFormat("lookup completed and found 1 elements by traversal path for token {0} and step {1} for multifind request. Starting marks creation", token.GetHashCode(), multiFindRequest.request.step);

                    token.ThrowIfCancellationRequested();
                    bool isValidationTip = multiFindRequest.request.isValidationTip;
                    List<MarksV1> marksCollection = WalkThroughCollection(new List<IUIAutomationElement>(){ foundElement }, false, AutomationUtil.GetAutomation(), isValidationTip, token);
                    ResponseV1 responseObj = CreateResponse(mainWindowHandle, multiFindRequest.request, marksCollection);
                    multiFindRequest.response = JsonConvert.SerializeObject(responseObj);
                }
                else
                {
                    // A step still not found gets a serialized 404 dummy, so after this loop no
                    // step in the list has a null response.
                    multiFindRequest.response = JsonConvert.SerializeObject(CommonUtil.DummyResponseForMultiFind(multiFindRequest, 404));
                    SetAlgorithmInFinderTraceData(finderTraceData, multiFindRequest.request.step, "DummyResponse");
                }
            }
        }

        // Process for CSS request in multifind
        private bool FindUsingCssAndProcessElements(List<MultiFindRequest> multiFind, IntPtr mainWindowHandle, FinderTraceData finderTraceData, CancellationToken token = default(CancellationToken))
        {
            // An empty list returns false, meaning not all found: with no step carrying selectors,
            // the automatic path in FindElementsByType gets false here and the strategy search is
            // forced.
            if (multiFind.Count == 0)
            {
                return false;
            }

            List<MultiFindRequest> hierarchicalCSSSteps = new List<MultiFindRequest>();
            // The direct pass also collects the steps with a next selector, so it must run before
            // the hierarchical pass; both always run because each result is stored separately.
            bool directCheck = GetDirectCssSelectorStepsAndCreateResponse(multiFind, mainWindowHandle, hierarchicalCSSSteps, token, finderTraceData);
            bool hierarchyCheck = GetHierarchicalCssSelectorStepsAndCreateResponse(hierarchicalCSSSteps, mainWindowHandle, token, finderTraceData);
            return directCheck && hierarchyCheck; // return true only if all steps found
        }

        private bool GetDirectCssSelectorStepsAndCreateResponse(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, List<MultiFindRequest> hierarchicalCSSSteps, CancellationToken token, FinderTraceData finderTraceData)
        {
            bool areAllElementsFound = true;

            foreach (MultiFindRequest req in multiFindRequest)
            {
                token.ThrowIfCancellationRequested();

                // Steps with a next desktop selector are deferred to the hierarchical pass and get
                // no response here.
                if (req.request.next_desktop_selector != null)
                {
                    hierarchicalCSSSteps.Add(req);
                    continue;
                }

                SetBaseVariables(req.request, mainWindowHandle);
                // The lookup is given the inherited request field, not req.request, so it finds
                // this step only if that field holds this step's request; keep the
                // SetBaseVariables call before it.
                List<IUIAutomationElement> elements = ShadowUIUtil.FindDirectCssSelectorStep(request, mainWindowHandle, token);

                if (elements.Count > 0)
                {
                    finderTraceData.FoundElementCount += elements.Count;
                    SetAlgorithmInFinderTraceData(finderTraceData, req.request.step, "DirectCSS");

                    IUIAutomation automation = AutomationUtil.GetAutomation();
                    // The scale factor is read again for each found step before its marks are
                    // built.
                    windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : (CommonUtil.GetMonitorScaleFactor(mainWindowHandle));
                    bool isValidationTip = req.request.isValidationTip;
                    List<MarksV1> marksCollection = WalkThroughCollection(elements, false, automation, isValidationTip, token);
                    ResponseV1 responseObj = CreateResponse(mainWindowHandle, req.request, marksCollection);

                    req.response = JsonConvert.SerializeObject(responseObj);
                }
                else
                {
                    areAllElementsFound = false;
                    // Cleared on a miss, so a step searched again in a later OR pass does not keep
                    // an earlier response, and callers that read null as not found see it that
                    // way.
                    req.response = null;
                }
            }

            return areAllElementsFound;
        }

        private bool GetHierarchicalCssSelectorStepsAndCreateResponse(List<MultiFindRequest> hierarchicalCSSSteps, IntPtr mainWindowHandle, CancellationToken token, FinderTraceData finderTraceData)
        {
            bool areAllElementsFound = true;
            // One shadow UI instance serves every hierarchical step of the window.
            IShadowUI instanceOfShadowUI = ShadowUIManager.GetFor(mainWindowHandle);
            
            foreach (MultiFindRequest req in hierarchicalCSSSteps)
            {
                token.ThrowIfCancellationRequested();
                // This local hides the inherited request field for the rest of the loop body.
                Request request = req.request;
                SetBaseVariables(request, mainWindowHandle);
                List<IUIAutomationElement> uiElements = ShadowUIUtil.FindHierarchicalCssSelectorStep(request, instanceOfShadowUI, token);

                // An empty result marks the pass as incomplete and clears the step's response, as
                // in the direct pass.
                if (uiElements.Count <= 0)
                {
                    areAllElementsFound = false;
                    req.response = null;
                }
                else
                {
                    finderTraceData.FoundElementCount += uiElements.Count;
                    SetAlgorithmInFinderTraceData(finderTraceData, request.step, "HierarchicalCSS");
                    IUIAutomation automation = AutomationUtil.GetAutomation();
                    bool isValidationTip = req.request.isValidationTip;
                    List<MarksV1> marksCollection = WalkThroughCollection(uiElements, false, automation, isValidationTip, token);
                    ResponseV1 responseObj = CreateResponse(mainWindowHandle, req.request, marksCollection);

                    req.response = JsonConvert.SerializeObject(responseObj);
                }
            }

            return areAllElementsFound;
        }

        private ResponseV1 FindElementsUsingAutomatedCss(Request request, CancellationToken token)
        {
            // No automatic selectors means null, which tells FindAllElementsByType to go on with
            // its own search.
            if (request.automated_css_selectors == null)
            {
                return null;
            }

            IntPtr wndHandle = new IntPtr(Convert.ToInt32(request.wnd_handle));
            SetBaseVariables(request, wndHandle);
            Dictionary<object, MarksV1> marksCache = new Dictionary<object, MarksV1>();
            List<MultiFindRequest> responseWrapper = GetAutomaticCssRequests(request);
            // Runs the whole batch condition path on the single wrapper, including the traversal
            // fallback, its own observer record and a possible population start.
            FindAllElementsByConditionForMultiFind(responseWrapper, wndHandle, marksCache, false, token);

            // The first step with a found response wins, and the rest are ignored. A step the
            // selectors missed carries the fallback's 404, which is not taken as found.
            foreach (MultiFindRequest req in responseWrapper)
            {
                ResponseV1 found = req.response != null ? JsonConvert.DeserializeObject<ResponseV1>(req.response) : null;
                if (found != null && found.status == 200)
                {
                    return found;
                }
            }

            return null;
        }

        private List<MultiFindRequest> GetAutomaticCssRequests(Request request)
        {
            List<MultiFindRequest> cssRequests = new List<MultiFindRequest>();
            // A single wrapper holding the automatic selector request, with the parent's request
            // id as transaction id and the parent's window handle and process id.
            cssRequests.Add(new MultiFindRequest
            {
                request = request.automated_css_selectors,
                transaction_id = request.finder_request_id,
                wnd_handle = request.wnd_handle,
                process_id = request.processId
            });

            return cssRequests;
        }
    }
}
