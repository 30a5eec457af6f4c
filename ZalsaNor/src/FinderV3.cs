/*
 * Answers element-lookup requests against Windows UI Automation trees and returns the matches as
 * MarksV1 lists wrapped in ResponseV1 objects. A request names a window handle, a scope, a control
 * type and an optional lookup id. Each method picks a start element, which is either the window's
 * root or an element stored in ElementLookupCacheV2. It then searches with the inherited FindAll,
 * FindFirst or GetChildrenBy, and turns the matches into marks through WalkThroughCollection or
 * GenerateMarks. Single-request methods first write the request state into instance fields through
 * SetBaseVariables. Multi-find methods write a response string onto each MultiFindRequest and
 * share a marks dictionary keyed by element, so each element's marks are built once.
 */
using UIAutomationClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ZalsaNor;
using ZalsaNor.Finder;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using CalbeFen;
using static CalbeFen.CommonUtil;
using ZalsaNor.Interface;

namespace ZalsaNor
{
    /// <summary>
    /// Inherits search and mark generation from FinderV2. The fields written by SetBaseVariables
    /// and by the multi-find methods are instance fields, so each call replaces the values left by
    /// the previous request on the same instance.
    /// </summary>
    public class FinderV3 : FinderV2, IFinderV3
    {

        /// <summary>
        /// This method is only for creation and hence, no caching is present here
        /// </summary>
        public ResponseV1 FindAllElementsByType(Request request, CancellationToken token)
        {
            IUIAutomation automation = AutomationUtil.GetAutomation();
            // Convert.ToInt32 throws if wnd_handle holds a value outside the 32-bit range, so
            // handles must fit in an Int32.
            IUIAutomationElement startElement = AutomationUtil.GetRootElement(new IntPtr(Convert.ToInt32(request.wnd_handle)));
            IUIAutomationElementArray collection = null;
            IntPtr mainWindowHandle = new IntPtr(Convert.ToInt32(request.wnd_handle));
            SetBaseVariables(request, mainWindowHandle);
            ResponseV1 response = null;

            // The cache shortcut is taken only for a positive lookup id on an element marked
            // stable. A null result, whether from a cache miss or from a stale element, falls
            // through to a full search.
            if (request.lookup_id > 0 && request.is_element_stable)
            {
                response = GetElementFromCache(mainWindowHandle, request, token);
                if (response != null) return response;
            }

            // Only the attribute names are kept, by appending them to the inherited additionalKeys
            // collection. Types and values are only logged here.
            if (request.attributes != null)
            {
                foreach (AdditionalProperty attribute in request.attributes)
                {
                    Log.DebugFormat("AdditionalProperty is {0} with type {1} and value {2}", attribute.attribute, attribute.type, attribute.value);
                    additionalKeys.Add(attribute.attribute);
                }
            }

            // finding all elements with based on coordinates
            if (startElement != null)
            {
                // The scope is always Descendants here, whatever request.lookup_scope says. If the
                // root element is null, collection stays null and the request ends with a 404.
                collection = FindAll(request, mainWindowHandle, startElement, TreeScope.TreeScope_Descendants, automation, token);
            }

            int tokenHash = token.GetHashCode();
            // Only a null array counts as not found. An empty but non-null array goes on and
            // produces a response with no marks.
            if (collection == null)
            {
                Log.WarnFormat("No element found for token {0} and step {1}", tokenHash, request.step);

                return DummyResponseObj(404, request.step, request.flow_id, "Elements are not found using request parameters");
            }

            Log.DebugFormat("lookup completed and found {0} elements for token {1} and step {2}. Starting marks creation", collection.Length,token.GetHashCode(), request.step);
            // Checked after the search and before marks are built, so a request cancelled during
            // the search throws OperationCanceledException instead of returning a response.
            token.ThrowIfCancellationRequested();
            List<MarksV1> marks = WalkThroughCollection(collection, true, automation,token);
            
            Log.Debug("marks created");
            return CreateResponse(mainWindowHandle, request, marks);
        }

        /// <summary>
        /// Returns null for every kind of miss so that callers can fall back to a fresh search. It
        /// repeats the lookup-id and stability check, so calling it directly is also safe.
        /// </summary>
        public ResponseV1 GetElementFromCache(IntPtr hWnd, Request request, CancellationToken token)
        {
            if (request.lookup_id > 0 && request.is_element_stable)
            {
                Log.DebugFormat("Looking up cache for element transactionId:{0} lookupid:{1}", request.finder_request_id, request.lookup_id);
                // The cache is keyed by the pair (finder_request_id, lookup_id). The
                // null-conditional call and the 'as' cast both yield null when there is no entry
                // or the stored object is not an automation element.
                IUIAutomationElement storedAutomationElement = ElementLookupCacheV2.Instance.GetElement(request.finder_request_id, request.lookup_id)?.getElement() as IUIAutomationElement;
                if (storedAutomationElement == null)
                {
                    Log.DebugFormat("Element not found in cache for transactionId:{0} lookupid:{1}", request.finder_request_id, request.lookup_id);
                    return null;
                }
                else
                {
                    Log.DebugFormat("Element found in cache for transactionId:{0} lookupid:{1}", request.finder_request_id, request.lookup_id);
                    //creating marks with stored element
                    var marks = new List<MarksV1>();
                    Log.Debug("Taking from previous found element. step : "+request.step.ToString());
                    IUIAutomationTreeWalker walker = AutomationUtil.GetWalker();
                    token.ThrowIfCancellationRequested();
                    // GenerateMarks gets a new CancellationToken that is never cancelled, so the
                    // caller's token only takes effect at the check just above.
                    MarksV1 mark = GenerateMarks(walker, storedAutomationElement,false, 0, AutomationUtil.GetAutomation(), false, new CancellationToken());
                    // An all-zero rectangle, for example left=0, top=0, right=0, bottom=0, is
                    // treated as a stale element. Returning null makes FindAllElementsByType
                    // search the tree again.
                    if (mark.rect_bottom == 0 && mark.rect_left == 0 && mark.rect_right == 0 && mark.rect_top == 0)
                    {
                        Log.Info("The Stored element has no bounding rectangle, need to re-find it");
                        return null;
                    }
                    // Copies the lookup id onto the mark so that the response points back to the
                    // same cache slot.
                    mark.lookup_id = request.lookup_id;
                    marks.Add(mark);
                    return CreateResponse(hWnd, request, marks);
                }
            }
            return null;
        }

        public ResponseV1 FindAllElementsByCondition(Request request, CancellationToken token)
        {
            // The catch below takes every exception, including OperationCanceledException, so in
            // this method a cancelled request comes back as a 500 response and is not rethrown.
            try
            {
                IUIAutomation automation = AutomationUtil.GetAutomation();
                IUIAutomationElement startElement = AutomationUtil.GetRootElement(new IntPtr(Convert.ToInt32(request.wnd_handle)));
                // lookup_scope is cast directly to the UIA TreeScope flags, for example 2 for
                // Children and 4 for Descendants. No range check is made.
                TreeScope scope = (TreeScope)request.lookup_scope;
                IntPtr mainWindowHandle = new IntPtr(Convert.ToInt32(request.wnd_handle));

                SetBaseVariables(request, mainWindowHandle);

                //need to pick the element from cache and start from there.Its used mainly for selectors after Custom Control TYpe
                
                if (request.lookup_id > 0)
                {
                    Log.DebugFormat("Looking up cache transactionId:{0} lookupid:{1} controltype:{2}", request.finder_request_id, request.lookup_id, startElement.CurrentControlType);
                    // With a lookup id, the search starts from the cached element and not from the
                    // window root, which lets a selector continue below a previously matched
                    // element.
                    startElement = ElementLookupCacheV2.Instance.GetElement(request.finder_request_id, request.lookup_id)?.getElement() as IUIAutomationElement;
                    if (startElement == null)
                    {
                        // startElement is null at this point, so the control type in this log line
                        // comes out empty.
                        Log.DebugFormat("Element not found in cache for transactionId:{0} lookupid:{1} controltype:{2}", request.finder_request_id, request.lookup_id, startElement?.CurrentControlType);
                        return DummyResponseObj(404, request.step, request.flow_id, "Elements are not found in cache using lookup id");
                    }
                }

                // This line is also logged when no lookup id was given, and it then reports the
                // window's root element.
                Log.DebugFormat("Element found in cache for transactionId:{0} lookupid:{1} controltype:{2}", request.finder_request_id, request.lookup_id, startElement.CurrentControlType);

                // A custom control looked up as a direct child of another custom control bypasses
                // the condition search and uses GetChildrenBy. GetChildrenBy also receives the
                // request's first-element flag.
                if (startElement.CurrentControlType == (int)CONTROL_TYPE_ID.UIA_CustomControlTypeId && request.control_type_id == (int)CONTROL_TYPE_ID.UIA_CustomControlTypeId && scope==TreeScope.TreeScope_Children)
                {
                    Log.Debug("need to look up child custom control type from parent custom control type");
                    token.ThrowIfCancellationRequested();
                    List<IUIAutomationElement> customChildren = GetChildrenBy(startElement, (int)CONTROL_TYPE_ID.UIA_CustomControlTypeId,request.lookup_first_element,automation);
                    Log.DebugFormat("custom children: {0}",customChildren.Count);
                    token.ThrowIfCancellationRequested();
                    List<MarksV1> marks = WalkThroughCollection(customChildren, true, automation, false, new CancellationToken()); //keeping false to avoid overwrite control type iff textedit 
                    Log.Debug("marks created");
                    return CreateResponse(mainWindowHandle, request, marks);
                }

                Log.Debug("beginning to look up element");
                IUIAutomationElementArray collection = null;

                // The first match is looked up from the start element chosen above, which is the
                // cached element when the request carries a lookup id.
                if (request.lookup_first_element == true)
                {
                    IUIAutomationElement firstElement = FindFirst(request, mainWindowHandle, startElement, scope, automation, token);
                    token.ThrowIfCancellationRequested();
                    // The list holds either the single match or nothing. No match gives a response
                    // with an empty marks list, not a 404.
                    return CreateResponse(mainWindowHandle, request, WalkThroughCollection(firstElement != null ? new List<IUIAutomationElement>() { firstElement } : new List<IUIAutomationElement>(), true, automation));
                }

                // finding all elements with based on coordinates
                collection = FindAll(request, mainWindowHandle, startElement, scope, automation, token);

                // A null collection becomes a 404 whose message includes a short view of the CSS
                // request's properties, so it needs cssRequest to be set.
                if (collection == null)
                {
                    Log.WarnFormat("No element found for transactionId:{0} lookupid:{1} step: {2}", request.finder_request_id, request.lookup_id, request.step);
                    return DummyResponseObj(404, request.step, request.flow_id, "Elements are not found using CSS selector[" + request.cssRequest.GetPropertiesShortView() + "]");
                }
                Log.DebugFormat("Look up completed. starting marks creation for transactionId:{0} lookupid:{1} step: {2}", request.finder_request_id, request.lookup_id, request.step);
                token.ThrowIfCancellationRequested();
                List<MarksV1> marks1 = WalkThroughCollection(collection, true, automation);
                return CreateResponse(mainWindowHandle, request, marks1);
            }
            catch(Exception ex)
            {
                Log.Error(ex.ToString());
                // Any unexpected error is logged in full, and the caller receives a generic 500
                // response with the same step and flow id.
                return DummyResponseObj(500, request.step, request.flow_id, "Taldabex Player encountered an internal error. Please contact support for assistance");
            }
        }

        /// <summary>
        /// For lookup first element happens over here. The concept is to create conditions, which leverages the Windows UIA interface
        /// to perform the lookup at a much faster pace. The searching of the web control is left to the UIA cache.  
        /// </summary>
        public ResponseV1 FindFirstByType(Request request, CancellationToken token)
        {
            // Unlike FindAllElementsByType, this method honours request.lookup_scope and never
            // consults the element cache.
            IntPtr mainWindowHandle = new IntPtr(Convert.ToInt32(request.wnd_handle));
            IUIAutomationElement returnElement = null;
            SetBaseVariables(request, mainWindowHandle);

            IUIAutomation automation = AutomationUtil.GetAutomation();
            IUIAutomationElement startElement = AutomationUtil.GetRootElement(mainWindowHandle);

            TreeScope scope = (TreeScope)request.lookup_scope;
            // A missing root element leaves returnElement null. The flow then goes on with an
            // empty list and returns a response with no marks, not an error.
            if (startElement != null)
            {
                returnElement = FindFirst(request, mainWindowHandle, startElement, scope,automation, token);
            }
            Log.Info("look up completed. starting marks creation");
            token.ThrowIfCancellationRequested();
            List<MarksV1> marks =
                WalkThroughCollection(returnElement != null ? new List<IUIAutomationElement>(){returnElement} : new List<IUIAutomationElement>(), true, automation); 
            Log.Info("marks created after findFirst");
            return CreateResponse(mainWindowHandle, request, marks);
        }

        /// <summary>
        /// Builds the response through the inherited overload, then stamps it with the request's
        /// ids, process id, window handle, the window details and the final-result flag from
        /// FinderV4.
        /// </summary>
        public ResponseV1 CreateResponse(IntPtr hWnd, Request request, List<MarksV1> marks)
        {
            // The base overload receives a new, never-cancelled token, so building the response
            // ignores the caller's cancellation.
            ResponseV1 result = CreateResponse(hWnd, marks, request.step, request.flow_id, new CancellationToken());
            result.finder_request_id = request.finder_request_id;
            result.processId = request.processId;
            result.wnd_handle = request.wnd_handle;
            result.window_details = CommonUtil.GetWindowDetails(hWnd);
            result.isFinalResult = FinderV4.IsFinalResult(request);
            return result;
        }

        public void FindAllElementsByTypeForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
            Dictionary<Object, MarksV1> marksCache, bool isEditor,bool isAutomaticCssSelectorRequest, CancellationToken token)
        {
            // Sets only the scale factor, not the other SetBaseVariables fields.
            // CommonUtil.DisableScaleFactor forces the factor to 1.
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
            // The start element comes from GetAutomationRootElement and not from the window
            // handle. The handle is only used for the scale factor and is passed on to the search.
            IUIAutomationElement startElement = AutomationUtil.GetAutomationRootElement();
            token.ThrowIfCancellationRequested();

            // In editor mode the FindAll overload searches descendants of the root element for all
            // requests at once. Otherwise each request is resolved by FindElementsByType.
            if (isEditor)
            {
                FindAll(multiFindRequest, marksCache, mainWindowHandle, startElement, TreeScope.TreeScope_Descendants,false, token);
            }
            else
            {
                FindElementsByType(multiFindRequest, marksCache, mainWindowHandle, token);
            }
        }

        public void FindAllElementsByConditionForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
            Dictionary<Object, MarksV1> marksCache, bool isEditor, CancellationToken token)
        {
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
            IUIAutomation automation = AutomationUtil.GetAutomation();
            IUIAutomationElement startElement = AutomationUtil.GetRootElement(mainWindowHandle);
            string response = String.Empty;
            
            List<MarksV1> marksList = new List<MarksV1>();
            
            IUIAutomationTreeWalker walker = automation.ControlViewWalker;
            // The loop handles only the custom-in-custom children case. Every other request keeps
            // an empty response here and is left to the batch pass after the loop.
            foreach (var cssSelectorRequest in multiFindRequest)
            {
                // Reset on each iteration so that one request's response string is never assigned
                // to the next request.
                response = String.Empty;
                marksList = new List<MarksV1>();
                try
                {
                    
                    // All three conditions must hold: the start element and the requested type are
                    // both custom controls, and the requested scope is Children.
                    if (startElement.CurrentControlType == (int) CONTROL_TYPE_ID.UIA_CustomControlTypeId &&
                        cssSelectorRequest.request.control_type_id == (int) CONTROL_TYPE_ID.UIA_CustomControlTypeId &&
                        cssSelectorRequest.request.lookup_scope == (int) TreeScope.TreeScope_Children)
                    {
                        Log.Debug("need to look up child custom control type from parent custom control type");
                        List<IUIAutomationElement> customChildren = GetChildrenBy(startElement,
                            (int) CONTROL_TYPE_ID.UIA_CustomControlTypeId,
                            cssSelectorRequest.request.lookup_first_element,automation);
                        Log.DebugFormat("custom children: {0}", customChildren.Count);
                        foreach (IUIAutomationElement customChild in customChildren)
                        {
                            // Marks are generated directly with the caller's token, so
                            // cancellation can interrupt this loop.
                            MarksV1 mark = GenerateMarks(true, walker, customChild, automation,token);
                            marksList.Add(mark);
                        }

                        response = CreateResponse(mainWindowHandle,
                            cssSelectorRequest,
                            marksList,
                            marksCache,token);
                    }

                    // Only a non-empty result is assigned, so a request outside the special case
                    // keeps whatever response it already held.
                    if (response != String.Empty)
                    {
                        cssSelectorRequest.response = response;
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
                    
                    cssSelectorRequest.response =  DummyResponse(500, cssSelectorRequest.request.step,
                        cssSelectorRequest.request.flow_id, TaldabexConstants.INTERNAL_ERROR, "");
                }
            }

            // Checked once more before the batch pass, which evaluates the selectors of every
            // request against the root element's descendants.
            token.ThrowIfCancellationRequested();
            if (isEditor)
            {
                ExecuteAllCssForSegmentation(multiFindRequest, marksCache, mainWindowHandle, startElement, TreeScope.TreeScope_Descendants,token);
            }
            else
            {
                ExecuteAllCss(multiFindRequest,marksCache, true, mainWindowHandle, startElement, TreeScope.TreeScope_Descendants,token);
            }
        }

        /// <summary>
        /// Builds one response from elements that were found earlier. It reuses their marks from
        /// marksCache and skips elements that no longer have a rectangle.
        /// </summary>
        public string GenerateElementInformationForMultiFind(IntPtr mainWindowHandle,
            List<Object> cachedElement, Dictionary<Object, MarksV1> marksCache, MultiFindRequest request, CancellationToken token)
        {
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
            string response = null;
            List<MarksV1> marksList = new List<MarksV1>();
            MarksV1 mark = new MarksV1();
            IUIAutomationTreeWalker walker = AutomationUtil.GetWalker();


            for (int j = 0; j < cachedElement.Count; j++)
            {
                // Each entry must be an IUIAutomationElement. Any other object makes this cast
                // throw InvalidCastException.
                IUIAutomationElement startElement = (IUIAutomationElement) cachedElement[j];
                MarksV1 marksVCached = marksCache.ContainsKey(cachedElement[j]) ? marksCache[cachedElement[j]]:null;

                // On a miss, the marks are built and stored under the element, so later requests
                // in the same batch reuse them instead of querying UIA again.
                if (marksVCached == null)
                {
                    mark = GenerateMarks(request.request.is_display_selector_flow, walker, startElement,
                        AutomationUtil.GetAutomation(),token);
                    marksCache.Add(cachedElement[j], mark);
                }
                else
                {
                    mark = marksVCached;
                }

                // Zero-rectangle marks are left out of this response but stay in marksCache, so
                // the same element is skipped again for the rest of the batch.
                if (mark.rect_bottom == 0 && mark.rect_left == 0 && mark.rect_right == 0 && mark.rect_top == 0)
                {
                    Log.Info("The Stored element has no bounding rectangle, need to re-find it for step : "+request.request.step.ToString());
                    continue;
                }

                marksList.Add(mark);
            }


            // Returns null when no element produced a usable rectangle, leaving the caller to
            // treat the request as unresolved.
            if (marksList.Count > 0)
            {
                response = MultiFinderRouterV2.InstanceV2.CreateResponseForCache(mainWindowHandle, request.request,
                    marksList,token);
            }

            return response;
        }

        public ResponseV1[] FindAllElementsByConditionForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
            CancellationToken token)
        {
            try
            {
                Stopwatch watch = new Stopwatch();
                watch.Start();
                windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
                IUIAutomationElement startElement = AutomationUtil.GetAutomationRootElement();

                // A fresh marks dictionary is created for each call, so marks are shared only
                // among this batch's selectors.
                Dictionary<Object, MarksV1> marksCache = new Dictionary<Object, MarksV1>();

                ExecuteAllCssForSegmentation(multiFindRequest, marksCache, mainWindowHandle, startElement,
                    TreeScope.TreeScope_Descendants, token);

                int i = 0;

                ResponseV1[] responses = new ResponseV1[multiFindRequest.Count];

                // The responses array has the same order as the input list. Each stored response
                // is a JSON string that is deserialized back into a ResponseV1.
                foreach (MultiFindRequest cssSelectorRequest in multiFindRequest)
                {
                    if(cssSelectorRequest.response != null)
                    {
                        responses[i] = JsonConvert.DeserializeObject<ResponseV1>(cssSelectorRequest.response);
                    }
                    else
                    {
                        // A request that received no response becomes a 404 with an empty message.
                        responses[i] =  DummyResponseObj(404, cssSelectorRequest.request.step,
                            cssSelectorRequest.request.flow_id, "");
                    }
                    i++;
                }

                watch.Stop();
                Log.DebugFormat("Total time taken for evaluating {0} CSS selectors for segmentation is {1} ms",multiFindRequest.Count,watch.ElapsedMilliseconds);
                return responses;
            }
            catch (OperationCanceledException e)
            {
                Log.Debug(e);
                return null;
            }
            catch (Exception e)
            {
                Log.Warn(e);
                return DummyResponseForMultiFind(multiFindRequest);
            }
        }

        /// <summary>
        /// Must run before a single-request search. It sets the handle, the request and the scale
        /// factor, and always switches useTransactionCache on.
        /// </summary>
        protected void SetBaseVariables(Request request, IntPtr mainWindowHandle)
        {
            this.mainWindowHandle = mainWindowHandle;
            this.request = request;
            useTransactionCache = true;
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
        }

    }

    /// <summary>
    /// Treats two tree nodes as equal when they hold the same element object by reference. Equals
    /// and GetHashCode both dereference automationElement, so a null node or a null element throws
    /// NullReferenceException.
    /// </summary>
    public class AutomationElementComparer : IEqualityComparer< AutomationElementTree>
    {
        public bool Equals(AutomationElementTree x, AutomationElementTree y)
        {
            return x.automationElement == y.automationElement;
        }

        public int GetHashCode(AutomationElementTree obj)
        {
            return obj.automationElement.GetHashCode();
        }
    }

    /// <summary>
    /// A snapshot of one element's properties, taken at construction, with links to its parent, its
    /// children and its siblings. Later changes to the UI are not reflected in these strings.
    /// </summary>
    public class AutomationElementTree
    {
        public IUIAutomationElement automationElement {get;set;}
        public AutomationElementTree parentElement { get; set; }
        public List<AutomationElementTree> children { get; set; }
        public IUIAutomationElement nextSiblingElement { get; set; }
        public IUIAutomationElement prevSiblingElement { get; set; }
        public string automation_id { get; set; }
        public string name { get; set; }
        public string control_type { get; set; }
        public string type { get; set; }
        public string framework_id { get; set; }
        public string class_name { get; set; }
        public string aria_role { get; set; }
        public string help_text { get; set; }
        public string is_offscreen { get; set; }
        public string is_enabled { get; set; }
        public string value_pattern { get; set; }

        public AutomationElementTree(IUIAutomationElement element, AutomationElementTree parent)
        {
            automationElement = element;
            parentElement = parent;
            automation_id = element.CurrentAutomationId;
            name = element.CurrentName;
            help_text = element.CurrentHelpText;
            control_type = element.CurrentLocalizedControlType;
            // The numeric control type id is stored as text, while control_type holds the
            // localized name.
            type = element.CurrentControlType.ToString();
            framework_id = element.CurrentFrameworkId;
            class_name = element.CurrentClassName;
            aria_role = element.CurrentAriaRole;
            // CurrentIsOffscreen and CurrentIsEnabled are integer BOOLs. Comparing them with 1
            // turns them into the strings "True" or "False".
            is_offscreen = Convert.ToString(element.CurrentIsOffscreen == 1);
            is_enabled = Convert.ToString(element.CurrentIsEnabled == 1);
            // The value is read through CommonUtil.GetPatternValue with the UIA Value property id.
            value_pattern = CommonUtil.GetPatternValue(element, UIA_PropertyIds.UIA_ValueValuePropertyId);
        }

        public void setPrevSibling(IUIAutomationElement prevSibling)
        {
            prevSiblingElement = prevSibling;
        }

        public void setNextsibling(IUIAutomationElement nextSibling)
        {
            nextSiblingElement = nextSibling;
        }

        public void setChildren(List<AutomationElementTree> childElements)
        { 
            // The given nodes are copied into a new list, so later changes to the caller's list do
            // not affect this node. A null argument makes AddRange throw.
            children = new List<AutomationElementTree>();
            children.AddRange(childElements);
        }
    }
}
