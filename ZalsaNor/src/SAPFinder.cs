/*
 * Locates SAP GUI elements for finder requests and turns the matches into compact JSON responses
 * that hold per-element marks and the target window's scaled rectangle. A single request goes
 * through FindAll, which checks the session and active window, then a smart cache, then an id
 * lookup, then a name lookup; failed ids and names are reported to a throttler that can later skip
 * them. Batches of MultiFindRequest are resolved either through GUI scripting lookups or through
 * selectors matched against a cached element tree, where chained selectors are narrowed by parent
 * or ancestor links. Each batch method writes its result into the request's response field, and a
 * segmentation path resolves chained selectors by walking live SAP containers instead. Marks
 * computed during a batch are reused through the caller's marksCache dictionary, while the
 * single-request path reads the request, windowScaleFactor and useTransactionCache fields.
 */
using System;
using System.Collections.Generic;
using sapfewse;
using static CalbeFen.Logger;
using CalbeFen.Contract;
using CalbeFen;
using Newtonsoft.Json;
using CalbeFen.Win32;
using UIAutomationClient;
using System.Drawing;
using CalbeFen.EventHandlers;
using System.Threading;
using System.Linq;
using ZalsaNor.Finder;

namespace ZalsaNor
{
    /// <summary>
    /// IFinder implementation backed by SAP GUI scripting objects (GuiSession, GuiVContainer,
    /// GuiComponent) reached through SAPElementProcessor and the SAP caches.
    /// </summary>
    public class SAPFinder : IFinder
    {
        /// <summary>
        /// GetElements stores the handle it receives here; every other method that takes a
        /// mainWindowHandle parameter hides this field inside its own body.
        /// </summary>
        public IntPtr mainWindowHandle;
        /// <summary>
        /// Divisor applied after the DPI scale factor when marks are built, and passed to
        /// CommonUtil.ScaleWindowRect and IUIElement.GetMarks; it is not assigned anywhere in this
        /// class.
        /// </summary>
        protected double windowScaleFactor;
        /// <summary>
        /// Read by WalkThroughCollection and AddToCache for finder_request_id and for mark
        /// building; methods that take a parameter named request hide this field and do not update
        /// it.
        /// </summary>
        public Request request = null;
        /// <summary>
        /// Chooses the lookup cache: when true, marks get ids from ElementLookupCacheV2 scoped to
        /// request.finder_request_id, otherwise from the static ElementLookUpCache.
        /// </summary>
        protected bool useTransactionCache = false;
        /// <summary>
        /// Returns the id of the process that owns hwnd, as reported by the Win32
        /// GetWindowThreadProcessId call.
        /// </summary>
        private int GetWindowProcessID(IntPtr hwnd)
        {

            int pid = 1;
            NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
            return pid;
        }

        /// <summary>
        /// Single-request lookup: runs FindAll against hWnd and, when nothing is found (null or
        /// empty list), returns a serialized 404 response with an empty marks list; otherwise the
        /// matches are serialized with window geometry by CreateResponse.
        /// </summary>
        public string GetElements(IntPtr hWnd, IntPtr mainWindowHandle, Request request, CancellationToken token)
        {
            Logger.Log.Info("desktop_get_element_by_type:");
            this.mainWindowHandle = mainWindowHandle;

            List<IUIElement> elementCollection = FindAll(request, hWnd);
            if (elementCollection == null || elementCollection.Count == 0)
            {
                Logger.Log.WarnFormat("No element found for step {0}", request.step);
                return DummyResponse(404, request.step, request.flow_id);
            }
            return CreateResponse(hWnd, mainWindowHandle, request, elementCollection);
        }

        /// <summary>
        /// Searches beneath an element returned by an earlier response, identified by
        /// message.lookup_id. A lookup_id of zero or less, or one no longer in ElementLookUpCache,
        /// leaves the result list empty and produces a 404; the cached entry is assumed to hold a
        /// SAPElement wrapping a ZalveliaSAPWrapper.
        /// </summary>
        public string GetElementsByCondition(IntPtr hWnd, IntPtr mainWindowHandle, string utfString, Request message)
        {
            List<IUIElement> searchElements = new List<IUIElement>();
            if (message.lookup_id > 0 && ElementLookUpCache.getElement(message.lookup_id) != null)
            {
                SAPElement sapElement = (SAPElement)ElementLookUpCache.getElement(message.lookup_id);
                GuiComponent sapGUIElement = ((ZalveliaSAPWrapper)sapElement.getElement()).getSAPElement();
                string id = sapGUIElement.Id;
                // Only SAP containers have children to search, so a non-container anchor ends the
                // lookup with a 404 straight away.
                bool isContainer = sapGUIElement.ContainerType;
                if (!isContainer)
                {
                    Logger.Log.WarnFormat("No element found for step {0}", message.step);
                    return DummyResponse(404, message.step, message.flow_id);
                }
                GuiComponentCollection children = ((GuiVContainer)sapGUIElement).Children;
                Logger.Log.DebugFormat("id {0} children length {1} isContainer {2} ", id, children.Length, isContainer);
                // lookup_scope is cast to the UI Automation TreeScope enum; only Children and
                // Descendants are handled, so any other scope leaves searchElements empty and the
                // method returns 404.
                UIAutomationClient.TreeScope treeScope = (UIAutomationClient.TreeScope)message.lookup_scope;
                Logger.Log.Debug("tree scope is : " + treeScope.ToString());

                if (treeScope == TreeScope.TreeScope_Children)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        // The check is inside the loop, so with neither automation_id nor name set
                        // the loop stops on its first pass and no child is ever compared.
                        if (string.IsNullOrEmpty(message.automation_id) && string.IsNullOrEmpty(message.name))
                        {
                            Logger.Log.Warn("No automation_id and name added for selector");
                            break;
                        }

                        // Each matching child gets a fresh ZalveliaSAPWrapper filled by
                        // SAPCommonUtil.GetZalveliaWrapper before being added as a SAPElement.
                        if (doesElementMatch(message, children.ElementAt(i)))
                        {
                            ZalveliaSAPWrapper zalveliaElement = new ZalveliaSAPWrapper();
                            SAPCommonUtil.GetZalveliaWrapper(zalveliaElement, children.ElementAt(i));
                            Logger.Log.Debug("id for child element : " + children.ElementAt(i).Id);
                            searchElements.Add(new SAPElement(zalveliaElement));
                        }
                    }
                }
                else if (treeScope == TreeScope.TreeScope_Descendants)
                {
                    Logger.Log.Debug("Looking for decendents");
                    // Descendant search reuses FindAll with the anchor as ancestor; FindAll's
                    // smart-cache check does not receive the ancestor, so a cache hit is returned
                    // as it stands.
                    searchElements = FindAll(message, hWnd, (GuiVContainer)sapGUIElement);
                }
            }
            if (searchElements == null || searchElements.Count == 0)
            {
                Logger.Log.WarnFormat("No element found for step {0}", message.step);
                return DummyResponse(404, message.step, message.flow_id);
            }

            return CreateResponse(hWnd, mainWindowHandle, message, searchElements);
        }

        /// <summary>
        /// True only when the control type id equals TypeAsNumber and either the non-empty
        /// automation_id equals the component Id or the non-empty name equals its Name. With
        /// automation_id "a", an empty name and an equal type id, a component with Id "a" matches
        /// and one with Id "b" does not; string.Equals here is ordinal and case-sensitive.
        /// </summary>
        protected bool doesElementMatch(Request message, GuiComponent component)
        {
            return ((message.control_type_id == component.TypeAsNumber) &&
                    ((!string.IsNullOrEmpty(message.automation_id) && component.Id.Equals(message.automation_id)) ||
                    (!string.IsNullOrEmpty(message.name) && component.Name.Equals(message.name))));
        }

        /// <summary>
        /// Convenience overload: a null ancestor makes the main overload search from the session's
        /// active window.
        /// </summary>
        protected List<IUIElement> FindAll(Request request, IntPtr hWnd)
        {
            return FindAll(request, hWnd, null);
        }
        /// <summary>
        /// Resolution order is session and window check, smart cache, automation_id lookup, then
        /// name lookup only when the id path produced nothing. The result is never null from the
        /// lookup paths: a missing session, a wrong window or no match all give an empty list.
        /// </summary>
        protected List<IUIElement> FindAll(Request request, IntPtr hWnd, GuiVContainer ancestorElement)
        {
            Logger.Log.DebugFormat(
            "Element information to locate: " +
            "Step: " + request.step.ToString() + " " +
            "ID: " + request.automation_id + " " +
            request.name);
            int foundCount = 0;
            List<IUIElement> foundUIElements = new List<IUIElement>();
            GuiSession currentSession = SAPElementProcessor.Instance.getSession(hWnd);

            // Return empty list if not able to get session or the desired window is not active, in both cases automation fails to fetch the element
            if (currentSession == null || !SAPElementProcessor.Instance.IsElementOnDesiredWindow(hWnd, request.active_window, currentSession))
            {
                return foundUIElements;
            }

            // Return cache element if requested element found in smart cache and not state modification was found after in SAP's case.
            List<IUIElement> smartCacheElements = SapFinderSmartCache.Instance.Find(request, currentSession);
            if (null != smartCacheElements)
            {
                Logger.Log.DebugFormat("Return {0} elements from smart cache", smartCacheElements.Count);
                return smartCacheElements;
            }

            Logger.Log.Debug("No cached elements found in smart cache");
            // Defaulting happens after the cache check, so cached results never depend on the
            // ancestor argument.
            if (null == ancestorElement)
            {
                ancestorElement = (GuiVContainer)currentSession.ActiveWindow;
            }

            if (!string.IsNullOrWhiteSpace(request.automation_id))
            {
                // A throttled id skips the lookup entirely; foundCount stays 0, so the name lookup
                // below can still run for the same request.
                if (false == SapFinderRequestThrottler.Instance.IsThrottled(request.automation_id))
                {
                    var element = SAPElementProcessor.Instance.GetElementById(request.automation_id, request.control_type_id, currentSession, ancestorElement);
                    if (null != element)
                    {
                        // If element found then cache it by its session relative id
                        foundUIElements.Add(element);
                        // The cache key is the session Id concatenated with the id from
                        // SAPCommonUtil.GetRelativeId; for a session Id S and relative id R the
                        // key is "SR", tying cached hits to one session.
                        SapFinderSmartCache.Instance.AddById(currentSession.Id + SAPCommonUtil.GetRelativeId(request.automation_id), foundUIElements);
                        // A hit clears the id from the throttler, and a miss below adds it, so
                        // only consecutive failures feed the throttler's decision.
                        SapFinderRequestThrottler.Instance.Remove(request.automation_id);
                    }
                    else
                    {
                        SapFinderRequestThrottler.Instance.Add(request.automation_id);
                    }
                    Logger.Log.DebugFormat("AutomationId lookup found {0} elements", foundUIElements.Count);
                    foundCount = foundUIElements.Count;
                }
                else
                {
                    Logger.Log.DebugFormat("AutomationId lookup by id[{0}] is throttled, no return", request.automation_id);
                }
            }

            // Name lookup runs when the id was empty, throttled or not found, and is itself
            // skipped when the name is empty.
            if (foundCount == 0 && false == string.IsNullOrEmpty(request.name))
            {
                // Process for finding element by name, if not already throttled due to not finding etc.
                if (false == SapFinderRequestThrottler.Instance.IsThrottled(request.name))
                {
                    var elements = SAPElementProcessor.Instance.GetElementByName(request.name, request.control_type_id, currentSession, ancestorElement);
                    if (null != elements && elements.Count > 0)
                    {
                        // If element found then can cache it but add name in cache, as it is possible that element would get changed by then
                        foundUIElements.AddRange(elements);
                        // The whole list of name matches is cached under the bare name, without
                        // the session prefix used for ids.
                        SapFinderSmartCache.Instance.AddByName(request.name, foundUIElements);
                        SapFinderRequestThrottler.Instance.Remove(request.name);
                        Logger.Log.DebugFormat("Name lookup found {0} elements", foundUIElements.Count);
                    }
                    else
                    {
                        SapFinderRequestThrottler.Instance.Add(request.name);
                    }
                    foundCount = foundUIElements.Count;
                }
                else
                {
                    Logger.Log.DebugFormat("Name lookup by name[{0}] is throttled, no return", request.name);
                }
            }

            // Only a log entry; no further lookup is made, so an empty list is returned to the
            // caller.
            if (foundCount == 0)
            {
                Logger.Log.DebugFormat("ControlTypeId lookup found {0} elements", foundUIElements.Count);
            }

            return foundUIElements;
        }

        /// <summary>
        /// Builds a response for a step: marks are produced first, which also resets the lookup
        /// cache and assigns fresh lookup ids, then the window rectangle is read and scaled. The
        /// cancellation check comes after mark building, so a cancelled token throws before the
        /// handle, window details and rectangle are set.
        /// </summary>
        private ResponseV1 CreateResponse(IntPtr hWnd, List<IUIElement> elementCollection, int currentStep,
            string flowId, CancellationToken token = default(CancellationToken))
        {
            List<MarksV1> hierarchy = WalkThroughCollection(elementCollection, hWnd);
            NativeMethods.RECT rect;
            int width, height;
            //evaluate the window size and status
            int result = ScalingMethods.GetTargetWindowSize(hWnd, out rect, out width, out height);

            // Scale the Window rect with AppScale if it is not native rectangle.
            CommonUtil.ScaleWindowRect(ref rect, windowScaleFactor);

            ResponseV1 response = new ResponseV1
            {
                step = currentStep,
                status = 200,
                flow_id = flowId
            };
            // A minimized window suppresses all marks. The window rect and handle are still
            // reported with status 200.
            if (result == TaldabexConstants.WndTrigger.SW_SHOWMINIMIZED)
            {
                response.marksHierarchy = new List<MarksV1>();
            }
            else
            {
                response.marksHierarchy = hierarchy;
            }

            Logger.Log.DebugFormat("Creating Response for token:{0}", token.GetHashCode());
            // With the default token this never throws; callers that pass no token cannot cancel
            // here.
            token.ThrowIfCancellationRequested();
            response.wnd_handle = hWnd.ToString();
            response.window_details = CommonUtil.GetWindowDetails(hWnd);
            response.RootBottom = rect.Bottom;
            response.RootLeft = rect.Left;
            response.RootRight = rect.Right;
            response.RootTop = rect.Top;
            return response;
        }

        /// <summary>
        /// Same assembly as CreateResponse, but the marks are supplied by the caller, so
        /// WalkThroughCollection is not run and neither lookup cache is touched;
        /// UpdateResponseProperties fills in the handle and rectangle.
        /// </summary>
        protected ResponseV1 CreateResponseForCache(IntPtr hWnd, Request request, List<MarksV1> marks, CancellationToken token = default(CancellationToken))
        {
            NativeMethods.RECT rect;
            int width, height;
            //evaluate the window size and status
            int result = ScalingMethods.GetTargetWindowSize(hWnd, out rect, out width, out height);

            // Scale the Window rect with AppScale if it is not native rectangle.
            CommonUtil.ScaleWindowRect(ref rect, windowScaleFactor);

            ResponseV1 response = new ResponseV1
            {
                step = request.step,
                status = 200,
                flow_id = request.flow_id
            };
            if (result == TaldabexConstants.WndTrigger.SW_SHOWMINIMIZED)
            {
                response.marksHierarchy = new List<MarksV1>();
            }
            else
            {
                response.marksHierarchy = marks;
            }

            Logger.Log.DebugFormat("Creating Response for token:{0}", token.GetHashCode());
            token.ThrowIfCancellationRequested();
            UpdateResponseProperties(hWnd, rect, response);
            return response;
        }

        /// <summary>
        /// Returns the response object rather than JSON, after the MouseUtil.checkForMousePress
        /// call.
        /// </summary>
        protected ResponseV1 CreateResponseV1(IntPtr hWnd, IntPtr mainWindowHandle, Request request, List<IUIElement> elementCollection) {

            MouseUtil.checkForMousePress();

            // Only when exactly one element was found in a display-selector flow is the requested
            // automation_id written into that element's wrapper id field; with two or more matches
            // the wrapper ids are left as they are.
            if (request.is_display_selector_flow && !string.IsNullOrEmpty(request.automation_id) && elementCollection.Count == 1)
            {
                ((ZalveliaSAPWrapper)elementCollection[0].getElement()).id = request.automation_id;
            }

            return CreateResponse(hWnd, elementCollection, request.step, request.flow_id);
        }

        /// <summary>
        /// JSON form of the single-request response: applies the same single-match id override,
        /// builds the ResponseV1, sets window details and serializes it without indentation.
        /// </summary>
        private string CreateResponse(IntPtr hWnd, IntPtr mainWindowHandle, Request request, List<IUIElement> elementCollection)
        {
            if (request.is_display_selector_flow && !string.IsNullOrEmpty(request.automation_id) && elementCollection.Count == 1)
            {
                ((ZalveliaSAPWrapper)elementCollection[0].getElement()).id = request.automation_id;
            }
            ResponseV1 response = CreateResponse(hWnd, elementCollection, request.step, request.flow_id);
            response.window_details = CommonUtil.GetWindowDetails(hWnd);
            string serialized = JsonConvert.SerializeObject(response, Formatting.None);
            Logger.Log.DebugFormat("serialized:{0}", serialized);
            return serialized;
        }

        /// <summary>
        /// Turns found elements into marks and registers each one in a lookup cache. The cache is
        /// reset first, so lookup ids from any earlier response stop resolving once a new response
        /// is built; GetElementsByCondition relies on those ids.
        /// </summary>
        private List<MarksV1> WalkThroughCollection(List<IUIElement> elementCollection, IntPtr hWnd)
        {
            List<MarksV1> marksCollection = new List<MarksV1>();
            double scaleFactor = CommonUtil.GetScaleFactor(hWnd);
            Logger.Log.DebugFormat("Current Scale Factor: {0}", scaleFactor.ToString());

            // With the transaction cache only the entries under this finder_request_id are
            // removed; otherwise the whole static cache is cleared.
            if (useTransactionCache)
            {
                ElementLookupCacheV2.Instance.RemoveElement(request.finder_request_id);
            }
            else
            {
                ElementLookUpCache.clearCache();
            }

            //loop through all the element collection and extract coordinates
            foreach (IUIElement element in elementCollection)
            {

                // Marks are built from the request field, not from the request passed to the
                // calling method.
                MarksV1 markOfElement = element.GetMarks(request, scaleFactor, windowScaleFactor);
                MarksV1 marksObject = AddToCache(element, markOfElement);
                marksCollection.Add(marksObject);
            }
            return marksCollection;
        }

        /// <summary>
        /// Wraps the element in a new SAPElement, stores it in the cache chosen by
        /// useTransactionCache, and writes the returned id into the same mark object, which is then
        /// returned.
        /// </summary>
        public MarksV1 AddToCache(IUIElement element, MarksV1 mark)
        {
            if (useTransactionCache)
            {
                mark.lookup_id = ElementLookupCacheV2.Instance.AddOrUpdateElement(request.finder_request_id, new SAPElement((ZalveliaSAPWrapper) element.getElement()));
                Logger.Log.DebugFormat("markOfElement.lookup_id : {0}", mark.lookup_id);
            }
            else
            {
                mark.lookup_id = ElementLookUpCache.addElement(new SAPElement((ZalveliaSAPWrapper)element.getElement()));
                Logger.Log.DebugFormat("markOfElement.lookup_id : {0}", mark.lookup_id);
            }
           return mark;
        }

        /// <summary>
        /// Resolves one element from a "desktop_found_element:" message: the JSON after that prefix
        /// replaces the request argument. The message must be at least as long as the prefix, or
        /// Substring throws ArgumentOutOfRangeException. A missing session gives null.
        /// </summary>
        public IUIElement ProcessFoundElement(IntPtr hWnd, string message, Request request, CancellationToken token)
        {
            request = JsonConvert.DeserializeObject<Request>(message.Substring("desktop_found_element:".Length));
            GuiSession currentSession = SAPElementProcessor.Instance.getSession(hWnd);
            if(currentSession == null)
            {
                return null;
            }
            // A null or empty automation_id falls through to a name search, then to coordinates.
            if (!string.IsNullOrEmpty(request.automation_id))
            {
                // When automation_id is set, the id result is final, even if it is null; the name
                // and coordinates are not tried.
                return SAPElementProcessor.Instance.GetElementById(request.automation_id, request.control_type_id, currentSession);
            }

            if (!string.IsNullOrWhiteSpace(request.name))
            {
                var elements = SAPElementProcessor.Instance.GetElementByName(request.name, request.control_type_id, currentSession);
                // Several elements can share a name, and only the first one is returned.
                if (elements.Count > 0)
                    return elements[0];
                return null;
            }
            return GetElementFromBoundingRectangle(hWnd, request);
        }

        /// <summary>
        /// Uses only the top-left corner of the requested rectangle, together with name and control
        /// type.
        /// </summary>
        private IUIElement GetElementFromBoundingRectangle(IntPtr hWnd, Request request)
        {
            return SAPElementProcessor.Instance.GetElementByCoordinates (hWnd, request.rect_left, request.rect_top, request.name, request.control_type_id);
        }

        /// <summary>
        /// Clears only the static ElementLookUpCache; entries in ElementLookupCacheV2 are left in
        /// place.
        /// </summary>
        public void CleanUp() {
            ElementLookUpCache.clearCache();
        }

        /// <summary>
        /// Serialized status-only response with an empty marks list and no window handle, details
        /// or rectangle; it does not depend on instance state.
        /// </summary>
        private static string DummyResponse(int status, int stepId, string flowId)
        {
            ResponseV1 response = new ResponseV1
            {
                marksHierarchy = new List<MarksV1>(),
                status = status,
                step = stepId,
                flow_id = flowId
            };

            string serialized = JsonConvert.SerializeObject(response, Formatting.None);
            Logger.Log.DebugFormat("serialized:{0}", serialized);
            return serialized;
        }
        /// <summary>
        /// Marks and window geometry only: step, status and flow_id are never assigned here. The
        /// rectangle is read before marks are built, the reverse of the other overloads.
        /// </summary>
        private ResponseV1 CreateResponse(IntPtr hWnd, List<IUIElement> elementCollection)
        {

            NativeMethods.RECT rect;
            int width, height;
            //evaluate the window size and status
            int result = ScalingMethods.GetTargetWindowSize(hWnd, out rect, out width, out height);

            // Scale the Window rect with AppScale if it is not native rectangle.
            CommonUtil.ScaleWindowRect(ref rect, windowScaleFactor);

            List<MarksV1> hierarchy = WalkThroughCollection(elementCollection, hWnd);
            ResponseV1 response = new ResponseV1();
            if (result == TaldabexConstants.WndTrigger.SW_SHOWMINIMIZED)
            {
                response.marksHierarchy = new List<MarksV1>();
            }
            else
            {
                response.marksHierarchy = hierarchy;
            }
            response.wnd_handle = hWnd.ToString();
            response.window_details = CommonUtil.GetWindowDetails(hWnd);
            response.RootBottom = rect.Bottom;
            response.RootLeft = rect.Left;
            response.RootRight = rect.Right;
            response.RootTop = rect.Top;
            return response;
        }

        /// <summary>
        /// Any exception from the native call is logged and the pid stays 0; the uint result is
        /// cast to int, which wraps values above int.MaxValue to negative numbers in the default
        /// unchecked context.
        /// </summary>
        private int findPIDfromHWND(IntPtr hWnd)
        {
            uint pid = 0;
            try
            {
                NativeMethods.GetWindowThreadProcessId(hWnd, out pid);
            }
            catch (Exception e)
            {
                Logger.Log.Error(string.Concat("findPIDfromHWND exception occured ... ", e.StackTrace));
            }

            return ((int)pid);

        }

        /// <summary>
        /// The runtime id must be a string, or the cast throws InvalidCastException; control type 0
        /// is passed to the id lookup.
        /// </summary>
        public IUIElement GetItemByRunTimeId(IntPtr hWnd, object runTimeID)
        {
            string id = (string)runTimeID;
            return SAPElementProcessor.Instance.GetElementById(hWnd, id, 0);
        }

        public IUIElement GetItemByBoundingRect(IntPtr hWnd, tagRECT boundingRect)
        {
            // Only left and top are used, so two rectangles with the same corner resolve to the
            // same element.
            return SAPElementProcessor.Instance.GetElementByCoordinates(hWnd, boundingRect.left, boundingRect.top);
        }

        /// <summary>
        /// Delegates to GetItemByBoundingRect, so the result depends only on the rectangle's corner
        /// and not on controlType.
        /// </summary>
        public IUIElement GetItemByBoundingRectAndCtrlType(IntPtr hWnd, tagRECT boundingRect, int controlType)
        {
            return GetItemByBoundingRect(hWnd, boundingRect);
        }

        public IUIElement GetItemByAID(IntPtr hWnd, string automationId, int controlType)
        {
            return SAPElementProcessor.Instance.GetElementById(hWnd, automationId, controlType);
        }

        /// <summary>
        /// Applies the same session and active-window gate as FindAll, but bypasses the smart cache
        /// and the throttler and returns the first name match or null.
        /// </summary>
        public IUIElement GetItemByName(IntPtr hWnd, string name, int controlType, Picker_element_detail message)
        {
            GuiSession currentSession = SAPElementProcessor.Instance.getSession(hWnd);
            if (currentSession == null || !SAPElementProcessor.Instance.IsElementOnDesiredWindow(hWnd, message.active_window, currentSession))
            {
                return null;
            }

            var elements = SAPElementProcessor.Instance.GetElementByName(name, controlType, currentSession);
            if (null != elements && elements.Count > 0)
            {
                return elements[0];
            }
            
            return null;
        }

        public void ClearState()
        {
        }

        public string GenerateElementInformation(IntPtr hWnd, IntPtr mainWindowHandle, IUIElement element)
        {
            return null;
        }
        /// <summary>
        /// hWnd is not passed on; the batch is searched through mainWindowHandle or the router's
        /// handle inside FindUsingGuiScriptingAPI.
        /// </summary>
        public void GetElements(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache, IntPtr hWnd, IntPtr mainWindowHandle, CancellationToken token)
        {
            Logger.Log.DebugFormat("Inside getelements for SAP MultiFind for token {0}", token.GetHashCode());
            FindElementsByType(multiFindRequest, marksCache, mainWindowHandle, true, token);
        }

        /// <summary>
        /// Selector-based batch search; results end up in each request's response field, not in a
        /// return value.
        /// </summary>
        public void GetElementsByCondition(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache, IntPtr hWnd, IntPtr mainWindowHandle, CancellationToken token)
        {
            ExecuteAllCss(multiFindRequest, mainWindowHandle, marksCache, token);
        }

        /// <summary>
        /// Converts a point to physical pixels by multiplying by the DPI scale factor, the reverse
        /// of the division in GetMarks. With factor 1.5, (100, 201) becomes (150, 301), since 301.5
        /// is truncated by the int cast.
        /// </summary>
        void IFinder.ModifyPointBasedOnScale(IntPtr hWnd, ref Point point)
        {
            double scaleFactor = CommonUtil.GetScaleFactor(hWnd);
            point.X = (int)(point.X * scaleFactor);
            point.Y = (int)(point.Y * scaleFactor);
        }


        /// <summary>
        /// isAutomaticCssSelectorRequest is not consulted; every call goes straight to the GUI
        /// scripting search.
        /// </summary>
        protected void FindElementsByType(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache,
            IntPtr mainWindowHandle, bool isAutomaticCssSelectorRequest, CancellationToken token)
        {
            FindUsingGuiScriptingAPI(multiFindRequest, marksCache, mainWindowHandle, token);
        }


        /// <summary>
        /// The property name is only logged: propertyValue alone is the key into the cached SAP
        /// element tree dictionary. No lookup is made when the request already has a response, the
        /// value is blank, or control_type_id is 122, and an empty list is returned in those cases.
        /// </summary>
        private List<SAPElementTree> FindElementsByProperty(string property, string propertyValue, MultiFindRequest mfr, CancellationToken token)
        {
            Logger.Log.DebugFormat("Finding {0}:{1} using {2}:{3} for token {4}", mfr.request.flow_id, mfr.request.step,
                    property, propertyValue, token.GetHashCode());

            List<SAPElementTree> searchSAPObject = new List<SAPElementTree>();
            if (mfr.response == null && !string.IsNullOrWhiteSpace(propertyValue) && mfr.request.control_type_id != 122)
            {
                searchSAPObject = ElementTreeCache.GetSapElementTreeCache().GetElementsFromDictionary(propertyValue);
            }

            Logger.Log.DebugFormat("Number of elements found using {0}:{1} are {2} for token {3}", property, propertyValue, searchSAPObject.Count, token.GetHashCode());
            return searchSAPObject;
        }


        #region GuiScriptingBasedFind

        /// <summary>
        /// For each request that still has no response, waits through KeystrokeHandler.WaitFor with
        /// the token's cancel check, runs FindAll, and stores a serialized response when something
        /// matched. Cancellation is rethrown as a new OperationCanceledException and stops the
        /// batch; any other exception gives that request a 500 response and the loop moves on.
        /// </summary>
        private void FindUsingGuiScriptingAPI(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache,
            IntPtr mainWindowHandle, CancellationToken token)
        {
            foreach (MultiFindRequest mfr in multiFindRequest)
            {
                try
                {
                    KeystrokeHandler.Instance.WaitFor(300, token.ThrowIfCancellationRequested);
                    if (mfr.response == null)
                    {
                        Logger.Log.DebugFormat("Finding {0}:{1} using GuiScripting APIs token {2}",
                            mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        List<IUIElement> tempSapGUICollection = new List<IUIElement>();
                        List<IUIElement> sapGUICollection = new List<IUIElement>();

                       // A non-zero window handle held by MultiFinderRouter takes precedence over
                       // the mainWindowHandle argument.
                       if(MultiFinderRouter.Instance.windowHandle != IntPtr.Zero)
                        {
                            tempSapGUICollection = FindAll(mfr.request, MultiFinderRouter.Instance.windowHandle);
                        }
                        else
                        {
                            tempSapGUICollection = FindAll(mfr.request, mainWindowHandle);
                        }

                        // If, its a request coming from display selector then filter the element based on attributes
                        if (mfr.request.is_display_selector_flow)
                        {
                            // Display-selector requests without attributes keep the empty list, so
                            // they get no response from this pass.
                            if (tempSapGUICollection != null && mfr.request.attributes != null && mfr.request.attributes.Count > 0)
                            {
                                sapGUICollection = FilterBasedOnProperties(mfr, tempSapGUICollection);
                            }
                        }
                        else
                        {
                            sapGUICollection = tempSapGUICollection;
                        }

                        if (sapGUICollection != null && sapGUICollection.Count > 0)
                        {
                            // Passes the GUI elements and no element tree, so GetValuesForResponse
                            // builds marks through WalkThroughCollectionForGuiShellElements.
                            string response = CreateResponse(mainWindowHandle, mfr, sapGUICollection, marksCache, null, false, false, token);
                            // An empty string is not stored, leaving the response null so later
                            // passes can still try.
                            if (null != response && response != string.Empty)
                            {
                                mfr.response = response;
                            }
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    Logger.Log.Debug(e);
                    throw new OperationCanceledException();
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(e);
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id, TaldabexConstants.INTERNAL_ERROR, "");
                }
            }

        }

        /// <summary>
        /// Keeps elements that pass every listed attribute (logical AND); attribute names other
        /// than automation_id, name and help_text are ignored. Ids are compared from the first
        /// "/wnd[" onward, so "/app/con[0]/ses[0]/wnd[0]/usr/txtA" matches
        /// "/app/con[1]/ses[0]/wnd[0]/usr/txtA". An id without "/wnd[" makes Substring throw, and
        /// the catch drops that element.
        /// </summary>
        private List<IUIElement> FilterBasedOnProperties(MultiFindRequest mfr, List<IUIElement> sapElementCollection)
        {
            List<IUIElement> filteredElement = new List<IUIElement>();
            foreach (IUIElement uiElement in sapElementCollection)
            {
                try
                {
                    bool isMatching = true;
                    for (int j = 0; j < mfr.request.attributes.Count; j++)
                    {
                        AdditionalProperty toFind = mfr.request.attributes[j];
                        if (toFind.attribute == "automation_id")
                        {
                            string currentID = uiElement.GetCurrentID().Substring(uiElement.GetCurrentID().IndexOf("/wnd["));
                            string searchID = toFind.value.Substring(toFind.value.IndexOf("/wnd["));
                            if (!currentID.Equals(searchID))
                            {
                                isMatching = false;
                                break;
                            }
                        }
                        else if (toFind.attribute == "name")
                        {
                            if (!uiElement.GetCurrentName().Equals(toFind.value))
                            {
                                isMatching = false;
                                break;
                            }
                        }
                        else if (toFind.attribute == "help_text")
                        {
                            if (!uiElement.GetHelpText().Equals(toFind.value))
                            {
                                isMatching = false;
                                break;
                            }
                        }
                    }
                    if (isMatching)
                    {
                        filteredElement.Add(uiElement);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(e);
                    continue;
                }
            }
            return filteredElement;
        }
        #endregion

        #region SelectorBasedFinding

        /// <summary>
        /// Sets mfr.response only when elements were found and serialization produced text;
        /// otherwise the response stays null for the retry logic in ExecuteAllCss.
        /// </summary>
        protected void GenerateResponse(MultiFindRequest mfr, List<SAPElementTree> elementCollection, IntPtr mainWindowHandle,
            Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            if (elementCollection != null && elementCollection.Count > 0)
            {
                Logger.Log.DebugFormat("Generating response for {0}:{1} for token {2}", mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                string response = CreateResponse(mainWindowHandle, mfr, null, marksCache, elementCollection, false, false, token);
                if (null != response && response != string.Empty)
                {
                    mfr.response = response;
                }
            }
        }

        /// <summary>
        /// The OR-selector mapping is computed once from the full batch. After the first pass,
        /// requests that GetNotFoundRequests reports are searched again with findCount incremented
        /// each round; the loop ends only when that method returns an empty list, and cancellation
        /// is checked on each round.
        /// </summary>
        protected void ExecuteAllCss(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
            Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            Dictionary<string, List<Request>> orBasedCssMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFindRequest);

            FindAllCssSelectors(multiFindRequest, mainWindowHandle, marksCache, token);
            int findCount = 0;
            List<MultiFindRequest> notFoundRequests = MultiFinderRouter.Instance.GetNotFoundRequests(multiFindRequest, findCount, orBasedCssMapping);
            while (notFoundRequests.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Logger.Log.DebugFormat("Found {0} steps with no response and OR based CSS selectors", notFoundRequests.Count);
                FindAllCssSelectors(notFoundRequests, mainWindowHandle, marksCache, token);
                findCount++;
                notFoundRequests = MultiFinderRouter.Instance.GetNotFoundRequests(notFoundRequests, findCount, orBasedCssMapping);
            }
        }

        /// <summary>
        /// Direct selectors run first and collect chained ones, chained selectors run next, then
        /// the GUI scripting search covers the whole list; it skips requests that already have a
        /// response, so it acts only as a fallback.
        /// </summary>
        protected void FindAllCssSelectors(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
           Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            List<MultiFindRequest> hierarchicalCssSteps = new List<MultiFindRequest>();
            FindUsingDirectCSSSelectors(multiFindRequest, mainWindowHandle, marksCache, hierarchicalCssSteps, token);
            FindUsingHierarchicalCSSSelectors(hierarchicalCssSteps, mainWindowHandle, marksCache, token);
            FindUsingGuiScriptingAPI(multiFindRequest, marksCache, mainWindowHandle, token);
        }

        /// <summary>
        /// Requests without a next_desktop_selector are matched by attribute intersection at once;
        /// the others are only added to hierarchicalCssSteps for the next stage.
        /// </summary>
        private void FindUsingDirectCSSSelectors(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
           Dictionary<object, MarksV1> marksCache, List<MultiFindRequest> hierarchicalCssSteps, CancellationToken token)
        {
            foreach (MultiFindRequest mfr in multiFindRequest)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (mfr.request.next_desktop_selector == null)
                    {
                        Logger.Log.DebugFormat("Finding using direct css selector for {0}:{1} token {2}", mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        List<SAPElementTree> foundElement = FindUsingPropertyForCss(mfr, token);
                        GenerateResponse(mfr, foundElement, mainWindowHandle, marksCache, token);
                    }
                    else
                    {
                        hierarchicalCssSteps.Add(mfr);
                    }
                }
                catch (OperationCanceledException e)
                {
                    Logger.Log.Debug(e);
                    throw new OperationCanceledException();
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(e);
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id, TaldabexConstants.INTERNAL_ERROR, "");
                }
            }
        }

        /// <summary>
        /// Copies the window handle, window details and scaled rectangle into the response.
        /// </summary>
        private void UpdateResponseProperties(IntPtr hWnd, NativeMethods.RECT rect, ResponseV1 response)
        {
            response.wnd_handle = hWnd.ToString();
            response.window_details = CommonUtil.GetWindowDetails(hWnd);
            response.RootBottom = rect.Bottom;
            response.RootLeft = rect.Left;
            response.RootRight = rect.Right;
            response.RootTop = rect.Top;
        }

        /// <summary>
        /// Walks each selector chain link by link, intersecting attribute matches and keeping only
        /// elements related to the previous link's matches by the current link's lookup_scope. The
        /// first link has no previous set and is not filtered.
        /// </summary>
        private void FindUsingHierarchicalCSSSelectors(List<MultiFindRequest> hierarchicalCSSRequests, IntPtr mainWindowHandle,
           Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            if (hierarchicalCSSRequests.Count == 0)
            {
                return;
            }

            foreach (MultiFindRequest mfr in hierarchicalCSSRequests)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    List<SAPElementTree> previousElement = null;
                    Logger.Log.DebugFormat("Finding using hierarchical css selector for {0}:{1} token {2}", mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                    while (mfr.request.next_desktop_selector != null)
                    {
                        List<SAPElementTree> elements = FindUsingPropertyForCss(mfr, token);
                        elements = FilterHierarchicalCSS(previousElement, elements, (TreeScope)mfr.request.lookup_scope);
                        // mfr.request is replaced permanently, so after this loop the request
                        // holds the last link, and its step, flow_id and lookup_scope are used for
                        // the final filter and the response.
                        mfr.request = mfr.request.next_desktop_selector;
                        previousElement = elements;
                    }
                    List<SAPElementTree> currentElement = FindUsingPropertyForCss(mfr, token);
                    currentElement = FilterHierarchicalCSS(previousElement, currentElement, (TreeScope)mfr.request.lookup_scope);
                    GenerateResponse(mfr, currentElement, mainWindowHandle, marksCache, token);
                }
                catch (OperationCanceledException e)
                {
                    Logger.Log.Debug(e);
                    throw new OperationCanceledException();
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(e);
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id, TaldabexConstants.INTERNAL_ERROR, "");
                }
            }
        }

        /// <summary>
        /// Returns null when the request has no attributes; otherwise returns the elements matched
        /// by every attribute value. With matches {A, B, C} for the first attribute and {B, C, D}
        /// for the second the result is {B, C}.
        /// </summary>
        private List<SAPElementTree> FindUsingPropertyForCss(MultiFindRequest mfr, CancellationToken token)
        {
            if (mfr.request.attributes == null || mfr.request.attributes.Count == 0)
            {
                return null;
            }
            List<SAPElementTree> intersectionElements = null;
            for (int j = 0; j < mfr.request.attributes.Count; j++)
            {
                AdditionalProperty toFind = mfr.request.attributes[j];

                List<SAPElementTree> elementsFoundByProperty = new List<SAPElementTree>();
                elementsFoundByProperty.AddRange(FindElementsByProperty(toFind.attribute, toFind.value, mfr, token));

                // Make an intersection of all the elements found till now and the elements found for the
                // current attribute
                intersectionElements = GetIntersectionElements(elementsFoundByProperty, intersectionElements);
            }
            Logger.Log.DebugFormat("Number of elements found for {0}:{1} after intersection are {2}", mfr.request.flow_id, mfr.request.step, intersectionElements.Count);
            return intersectionElements;
        }

        /// <summary>
        /// On the first call the running set is null, so the first attribute's matches pass through
        /// unchanged. Later calls use LINQ Intersect with SAPGUIComponentComparer, which yields
        /// distinct elements in the order of firstCollection.
        /// </summary>
        private List<SAPElementTree> GetIntersectionElements(List<SAPElementTree> firstCollection, List<SAPElementTree> secondCollection)
        {
            List<SAPElementTree> intersectionElements = new List<SAPElementTree>();
            if (secondCollection == null)
            { return firstCollection; }
            SAPGUIComponentComparer comparer = new SAPGUIComponentComparer();
            intersectionElements = firstCollection.Intersect(secondCollection, comparer).ToList();
            return intersectionElements;
        }

        /*
         * Filter previousCollection and currentCollection based on the tree scope,
         * if the tree scope is children filter them based on direct parent-child
         * relations else filter them on the basis of having a common ancestor
        */
        private List<SAPElementTree> FilterHierarchicalCSS(List<SAPElementTree> previousElement, List<SAPElementTree> currentElement, TreeScope treeScope)
        {
            List<SAPElementTree> filteredCollection = new List<SAPElementTree>();
            // A null previous set means there is no parent link yet, so the candidates pass
            // unfiltered.
            if (previousElement == null)
            {
                Logger.Log.DebugFormat("Parent element is null");
                return currentElement;
            }
            // currentElement must be non-null once a previous set exists; FindUsingPropertyForCss
            // returns null for a link with no attributes, and the resulting exception is caught by
            // the calling loop and turned into a 500 response.
            foreach (SAPElementTree child in currentElement)
            {
                if (treeScope == TreeScope.TreeScope_Children)
                {
                    // List.Contains relies on SAPElementTree's own equality, not on
                    // SAPGUIComponentComparer.
                    if (previousElement.Contains(child.GetParentElement()))
                    {
                        filteredCollection.Add(child);
                    }
                }
                else
                {
                    // Climbs parent links up to the root and keeps the child at the first ancestor
                    // found in the previous set, so each child is added at most once.
                    SAPElementTree childParent = child.GetParentElement();
                    while (childParent != null)
                    {
                        if (previousElement.Contains(childParent))
                        {
                            filteredCollection.Add(child);
                            break;
                        }
                        childParent = childParent.GetParentElement();
                    }
                }
            }
            Logger.Log.DebugFormat("Count of possibles after parent-child filtering is {0}", filteredCollection.Count);
            return filteredCollection;
        }
        //loop through all the element collection and extract coordinates
        public List<MarksV1> WalkThroughCollection(List<SAPElementTree> elementCollection, MultiFindRequest mfr, Dictionary<object, MarksV1> marksCache, IntPtr hWnd, CancellationToken token)
        {
            // Builds marks for tree elements, computing each mark at most once per batch through
            // marksCache, which is keyed by the SAPElementTree instance. The cached MarksV1 object
            // itself is returned, so the automation_id override below also shows in later requests
            // that reuse the same entry.
            List<MarksV1> marksCollection = new List<MarksV1>();
            double scaleFactor = CommonUtil.GetScaleFactor(hWnd);
            MarksV1 markOfElement = new MarksV1();
            List<object> sapObjects = new List<object>();
            Logger.Log.DebugFormat("Current Scale Factor: {0}", scaleFactor.ToString());
            foreach (SAPElementTree sapElement in elementCollection)
            {
                if (!marksCache.ContainsKey(sapElement))
                {
                    marksCache.Add(sapElement, null);
                }
                MarksV1 markFromCache = marksCache[sapElement];
                if (markFromCache == null)
                {

                    // The COM object is cast to its most specific scripting interface before
                    // GetMarks reads its properties by name.
                    object sapObject = GetSAPObjectType(sapElement.GetElement());
                    markOfElement = GetMarks(sapObject, scaleFactor, mfr);
                    marksCache[sapElement] = markOfElement;
                }
                else
                {
                    markOfElement = markFromCache;
                }
                sapObjects.Add(sapElement.GetElement());
                marksCollection.Add(markOfElement);

                if (mfr.request.is_display_selector_flow && !string.IsNullOrEmpty(mfr.request.automation_id))
                {
                    markOfElement.automation_id = mfr.request.automation_id;
                }
            }
            // With a non-empty transaction_id, the raw SAP objects for this request are stored in
            // ElementLookUpCacheForMultiFind.
            if (mfr.transaction_id != null && mfr.transaction_id != string.Empty)
            {
                ElementLookUpCacheForMultiFind.Instance.AddElement(sapObjects, mfr);
            }
            return marksCollection;
        }

        /// <summary>
        /// Batch response: the MouseUtil.checkForMousePress call, then the marks and geometry from
        /// GetValuesForResponse, then window details and compact serialization.
        /// isSegmentationRequest and isEditor are only passed through.
        /// </summary>
        public string CreateResponse(IntPtr hWnd, MultiFindRequest request, List<IUIElement> guiElementCollection,
            Dictionary<object, MarksV1> marksCache, List<SAPElementTree> elementCollection, bool isSegmentationRequest, bool isEditor,
            CancellationToken token)
        {
            MouseUtil.checkForMousePress();

            ResponseV1 response = GetValuesForResponse(hWnd, guiElementCollection, request, elementCollection, marksCache, isSegmentationRequest, isEditor, token);

            response.window_details = CommonUtil.GetWindowDetails(hWnd);
            string serialized = JsonConvert.SerializeObject(response, Formatting.None);
            Logger.Log.DebugFormat("serialized:{0}", serialized);
            return serialized;
        }

        /// <summary>
        /// GUI elements take precedence over tree elements; with both null the marks list is empty.
        /// Cancellation is checked before any work and again before the window fields are filled.
        /// </summary>
        public ResponseV1 GetValuesForResponse(IntPtr hWnd, List<IUIElement> guiElementCollection, MultiFindRequest mfr,
            List<SAPElementTree> elementCollection, Dictionary<object, MarksV1> marksCache, bool isSegmentationRequest, bool isEditor, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            List<MarksV1> marksHierarchy = new List<MarksV1>();
            if (guiElementCollection != null)
            {
                marksHierarchy = WalkThroughCollectionForGuiShellElements(guiElementCollection, mfr, marksCache, hWnd, token);
            }
            else if (elementCollection != null)
            {
                marksHierarchy = WalkThroughCollection(elementCollection, mfr, marksCache, hWnd, token);
            }

            NativeMethods.RECT rect;
            int width, height;
            //evaluate the window size and status
            int result = ScalingMethods.GetTargetWindowSize(hWnd, out rect, out width, out height);

            // Scale the Window rect with AppScale if it is not native rectangle.
            CommonUtil.ScaleWindowRect(ref rect, windowScaleFactor);

            ResponseV1 response = new ResponseV1
            {
                step = mfr.request.step,
                status = 200,
                flow_id = mfr.request.flow_id
            };
            // Here the marks are also dropped when the hierarchy is empty, and a minimized window
            // yields an empty list.
            if (result != TaldabexConstants.WndTrigger.SW_SHOWMINIMIZED && marksHierarchy.Count > 0)
            {
                response.marksHierarchy = marksHierarchy;
            }
            else
            {
                response.marksHierarchy = new List<MarksV1>();
            }

            Logger.Log.DebugFormat("Creating Response for {0}:{1} for token:{2}", mfr.request.flow_id, mfr.request.step, token.GetHashCode());
            token.ThrowIfCancellationRequested();
            response.wnd_handle = hWnd.ToString();
            response.window_details = CommonUtil.GetWindowDetails(hWnd);
            response.RootBottom = rect.Bottom;
            response.RootLeft = rect.Left;
            response.RootRight = rect.Right;
            response.RootTop = rect.Top;

            return response;
        }

        /// <summary>
        /// Reads each value by property name through PlayerUtil and converts screen coordinates to
        /// logical ones by dividing by the DPI and window factors. With ScreenLeft 300, Width 150,
        /// ScreenTop 150, Height 30, scale 1.5 and window factor 1, the mark is left 200, right
        /// 300, top 100, bottom 120.
        /// </summary>
        protected MarksV1 GetMarks<T>(T component, double scaleFactor, MultiFindRequest mfr) where T : class
        {
            string id = PlayerUtil.GetProperty(component, "Id").ToString();
            int top = (int)PlayerUtil.GetProperty(component, "ScreenTop");
            int left = (int)PlayerUtil.GetProperty(component, "ScreenLeft");
            object typeNumber = PlayerUtil.GetProperty(component, "TypeAsNumber");
            string tooltip = PlayerUtil.GetProperty(component, "Text").ToString();
            // The Text property serves as both help_text and, for validation tips, element_text;
            // class_name holds the type number as a string.
            MarksV1 marks = new MarksV1
            {
                index = id,
                automation_id = id,
                name = PlayerUtil.GetProperty(component, "Name").ToString(),
                control_type_name = PlayerUtil.GetProperty(component, "Type").ToString(),
                control_type_id = (int)typeNumber,
                rect_top = (int)((top) / scaleFactor / windowScaleFactor),
                rect_left = (int)((left) / scaleFactor / windowScaleFactor),
                rect_right = (int)(((left + (int)PlayerUtil.GetProperty(component, "Width")) / scaleFactor) / windowScaleFactor),
                rect_bottom = (int)(((top + (int)PlayerUtil.GetProperty(component, "Height")) / scaleFactor) / windowScaleFactor),
                class_name = typeNumber.ToString(),
                active_window = ElementTreeCache.GetSapElementTreeCache().GetCurrentPageTitle(),
                framework_id = SAPCommonUtil.GetRelativeId(id),
                help_text = tooltip
            };


            // Validation-tip requests expose the component text as element text.
            if(mfr.request.isValidationTip){
                marks.element_text = tooltip;
                marks.isValidationTip = true;
            }


            //adding parent information for better matching
            object parent = PlayerUtil.GetProperty(component, "Parent");

            // Parent id, name and type are copied so later matching can also compare the element's
            // parent.
            if (parent != null)
            {
                marks.p_automation_id = PlayerUtil.GetProperty(parent, "Id").ToString();
                marks.p_name = PlayerUtil.GetProperty(parent, "Name").ToString();
                marks.p_type = PlayerUtil.GetProperty(parent, "TypeAsNumber").ToString();
                marks.p_control_type = PlayerUtil.GetProperty(parent, "Type").ToString();
            }

            return marks;
        }


        /// <summary>
        /// Same per-batch caching as the tree walk but keyed by IUIElement and built through the
        /// element's own GetMarks. The validation-tip and automation_id changes are applied to the
        /// cached mark itself on every call, and nothing is registered in a lookup cache.
        /// </summary>
        public List<MarksV1> WalkThroughCollectionForGuiShellElements(List<IUIElement> elementCollection, MultiFindRequest mfr,
            Dictionary<object, MarksV1> marksCache, IntPtr hWnd, CancellationToken token)
        {
            List<MarksV1> marksCollection = new List<MarksV1>();
            double scaleFactor = CommonUtil.GetScaleFactor(hWnd);
            MarksV1 markOfElement = new MarksV1();
            Logger.Log.DebugFormat("Current Scale Factor: {0}", scaleFactor.ToString());
            foreach (IUIElement uiElement in elementCollection)
            {
                if (!marksCache.ContainsKey(uiElement))
                {
                    marksCache.Add(uiElement, null);
                }
                MarksV1 markFromCache = marksCache[uiElement];
                if (markFromCache == null)
                {
                    markOfElement = uiElement.GetMarks(mfr.request, scaleFactor, windowScaleFactor);
                    marksCache[uiElement] = markOfElement;
                }
                else
                {
                    markOfElement = markFromCache;
                }

                if(mfr.request.isValidationTip){
                    markOfElement.element_text = markOfElement.help_text;
                    markOfElement.isValidationTip = true;
                }

                marksCollection.Add(markOfElement);
                if (mfr.request.is_display_selector_flow && !string.IsNullOrEmpty(mfr.request.automation_id))
                {
                    markOfElement.automation_id = mfr.request.automation_id;
                }
            }
            return marksCollection;
        }

        /// <summary>
        /// Casts a component to GuiStatusbar when it is a container of Type "GuiStatusbar", to
        /// GuiVContainer for other containers, and to GuiVComponent for the rest; a cast the object
        /// does not support throws InvalidCastException.
        /// </summary>
        public object GetSAPObjectType(GuiComponent element)
        {
            //check if the element is a container or not
            if (element.ContainerType)
            {
                //check if the element is a statusbar or not
                if ("GuiStatusbar".Equals(element.Type))
                {
                    return ((GuiStatusbar)element);
                }
                return ((GuiVContainer)element);
            }
            return ((GuiVComponent)element);
        }
        #endregion

        #region SegmentationProcess

        /// <summary>
        /// Segmentation counterpart of ExecuteAllCss with the same retry loop over
        /// GetNotFoundRequests, but each pass uses live container searches instead of the element
        /// tree cache.
        /// </summary>
        protected void ExecuteAllCssForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
            Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            Dictionary<string, List<Request>> orBasedCssMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFindRequest);

            FindAllCssSelectorsForSegmentation(multiFindRequest, mainWindowHandle, marksCache, token);
            int findCount = 0;
            List<MultiFindRequest> notFoundRequests = MultiFinderRouter.Instance.GetNotFoundRequests(multiFindRequest, findCount, orBasedCssMapping);
            while (notFoundRequests.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Logger.Log.DebugFormat("Found {0} steps with no response and OR based CSS selectors", notFoundRequests.Count);
                FindAllCssSelectorsForSegmentation(notFoundRequests, mainWindowHandle, marksCache, token);
                findCount++;
                notFoundRequests = MultiFinderRouter.Instance.GetNotFoundRequests(notFoundRequests, findCount, orBasedCssMapping);
            }
        }

        /// <summary>
        /// Processes every request, whether or not it already has a response, and has no GUI
        /// scripting fallback. Direct selectors use FindAll from the main window; chained ones are
        /// resolved link by link. Errors other than cancellation produce a 500 response for that
        /// request only.
        /// </summary>
        private void FindAllCssSelectorsForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle,
            Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            foreach (MultiFindRequest mfr in multiFindRequest)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    List<IUIElement> foundElements = null;
                    if (mfr.request.next_desktop_selector == null)
                    {
                        Logger.Log.DebugFormat("Finding using direct css selector for {0}:{1} token {2}", mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                       
                            foundElements = FindAll(mfr.request, mainWindowHandle); 
                        
                        
                        GenerateResponseForSegmentation(mfr, foundElements, marksCache, mainWindowHandle, token);
                    }
                    else
                    {
                        Logger.Log.DebugFormat("Finding using hierarchical css selector for {0}:{1} token {2}", mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        List<IUIElement> uiElements = FindUsingHierarchicalCSSSelectorsForSegmentation(mfr, mainWindowHandle, marksCache, token);
                        GenerateResponseForSegmentation(mfr, uiElements, marksCache, mainWindowHandle, token);
                    }
                }
                catch (OperationCanceledException e)
                {
                    Logger.Log.Debug(e);
                    throw new OperationCanceledException();
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(e);
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id, TaldabexConstants.INTERNAL_ERROR, "");
                }
            }
        }

        /// <summary>
        /// Chains are resolved breadth-first: for A &gt; B &gt; C, A is searched from the active
        /// window, B under each A match, and C under each B match, with the results concatenated.
        /// Overlapping ancestors under a Descendants scope can therefore yield the same element
        /// more than once. mfr.request ends up holding the last link.
        /// </summary>
        private List<IUIElement> FindUsingHierarchicalCSSSelectorsForSegmentation(MultiFindRequest mfr,
            IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            List<IUIElement> foundElementsInPreviousStep = FindBasedOnTreeScope(null, mfr, mainWindowHandle);
            // The first link is searched from the active window, because FindBasedOnTreeScope
            // receives a null parent, which takes the descendants path whatever the scope.
            mfr.request = mfr.request.next_desktop_selector;
            List<IUIElement> foundElementsInCurrentStep = null;
            // Each found element is treated as a SAPElement whose SAP object is used as a
            // GuiVContainer, the parent for the next link's search.
            while (mfr.request.next_desktop_selector != null)
            {
                foundElementsInCurrentStep = new List<IUIElement>();
                foreach (SAPElement sapElement in foundElementsInPreviousStep)
                {
                    foundElementsInCurrentStep.AddRange(FindBasedOnTreeScope((GuiVContainer)((ZalveliaSAPWrapper)sapElement.getElement()).getSAPElement(), mfr, mainWindowHandle));
                }
                mfr.request = mfr.request.next_desktop_selector;
                foundElementsInPreviousStep = foundElementsInCurrentStep;
            }
            List<IUIElement> foundUIElements = new List<IUIElement>();
            foreach (SAPElement sapElement in foundElementsInPreviousStep)
            {
                          foundUIElements.AddRange(FindBasedOnTreeScope((GuiVContainer)((ZalveliaSAPWrapper)sapElement.getElement()).getSAPElement(), mfr, mainWindowHandle));
            }
            return foundUIElements;
        }

        /// <summary>
        /// With Children scope and a parent, only direct children are compared through
        /// doesElementMatch, and a non-container parent gives an empty list. Every other case,
        /// including a null parent, goes to FindAll with the parent as ancestor, so the smart cache
        /// and throttler apply there.
        /// </summary>
        private List<IUIElement> FindBasedOnTreeScope(GuiVContainer parentElement, MultiFindRequest mfr, IntPtr mainWindowHandle)
        {
            TreeScope treeScope = (TreeScope)mfr.request.lookup_scope;
            List<IUIElement> foundUIElements = new List<IUIElement>();
            if (treeScope == TreeScope.TreeScope_Children && parentElement != null)
            {
                bool isContainer = parentElement.ContainerType;
                if (!isContainer)
                {
                    Logger.Log.WarnFormat("No element found for step {0}", mfr.request.step);
                    return new List<IUIElement>();
                }
                GuiComponentCollection children = ((GuiVContainer)parentElement).Children;
                for (int i = 0; i < children.Length; i++)
                {
                    // With neither automation_id nor name set, the loop stops on its first pass
                    // and no child is compared.
                    if (string.IsNullOrEmpty(mfr.request.automation_id) && string.IsNullOrEmpty(mfr.request.name))
                    {
                        Logger.Log.Warn("No automation_id and name added for selector");
                        break;
                    }
                    if (doesElementMatch(mfr.request, children.ElementAt(i)))
                    {
                        ZalveliaSAPWrapper zalveliaElement = new ZalveliaSAPWrapper();
                        SAPCommonUtil.GetZalveliaWrapper(zalveliaElement, children.ElementAt(i));
                        foundUIElements.Add(new SAPElement(zalveliaElement));
                    }
                }
            }
            else
            {
                foundUIElements = FindAll(mfr.request, mainWindowHandle, parentElement);
            }
            Logger.Log.DebugFormat("Number of elements returned {0} for {1}:{2}", foundUIElements.Count, mfr.request.flow_id, mfr.request.step);
            return foundUIElements;
        }

        /// <summary>
        /// Stores a response only for non-empty results, building it from GUI elements with
        /// isSegmentationRequest set; earlier responses are otherwise left in place.
        /// </summary>
        private void GenerateResponseForSegmentation(MultiFindRequest mfr, List<IUIElement> elementCollection,
            Dictionary<object, MarksV1> marksCache, IntPtr mainWindowHandle, CancellationToken token)
        {
            if (elementCollection != null && elementCollection.Count > 0)
            {
                Logger.Log.DebugFormat("Number of elements found for {0}:{1} is {2} for token {3}",
                    mfr.request.flow_id, mfr.request.step, elementCollection.Count, token.GetHashCode());
                string response = CreateResponse(mainWindowHandle, mfr, elementCollection, marksCache, null, true, false, token);
                if (null != response && response != string.Empty)
                {
                    mfr.response = response;
                }
            }
        }

        #endregion


        #region UtilityFunctions

        // To return all css selectors with target application as "automatic"
        public List<MultiFindRequest> GetAutomaticCssRequestsForMultiFind(List<MultiFindRequest> multiFindRequest)
        {
            // Builds a new MultiFindRequest for each entry that has automated_css_selectors,
            // keeping list order and carrying finder_request_id as transaction_id along with the
            // window handle and process id; entries without them are dropped, and no response is
            // set.
            List<MultiFindRequest> automaticCssSelectorsRequests = new List<MultiFindRequest>();
            foreach (MultiFindRequest mfr in multiFindRequest)
            {
                if (mfr.request.automated_css_selectors != null)
                {
                    automaticCssSelectorsRequests.Add(new MultiFindRequest {
                        request = mfr.request.automated_css_selectors,
                        transaction_id = mfr.request.finder_request_id,
                        wnd_handle = mfr.request.wnd_handle,
                        process_id = mfr.request.processId
                    });
                }
            }
            return automaticCssSelectorsRequests;
        }
        #endregion
    }
}
