/*
 * Finds UI Automation elements in a target window from request data and answers with JSON
 * responses whose marks hold each element's properties, parent and sibling context, and rectangles
 * scaled by windowScaleFactor. Single requests pass through GetAutomationRootElementFromHandle, a
 * keyed FindAll or FindFirst fallback, WalkThroughCollection and GenerateMarks, then
 * CreateResponse, and found elements get lookup ids from a lookup cache that later calls can pass
 * back. Multi-find batches instead write each MultiFindRequest's response field. They search
 * either the prebuilt element tree cache or the live tree with OR-combined conditions, and share
 * built marks through marksCache. GetAutomationRootElementFromHandle sets the scale factor that
 * all rectangle math divides by.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using Log = CalbeFen.Logger;
using ZalsaNor;
using static CalbeFen.TaldabexConstants;
using Process = CalbeFen.Helper.ProcessUtil;

namespace ZalsaNor
{
    /// <summary>
    /// Each instance keeps state between calls: the last request given to GetElements, the
    /// collected attribute keys and the scale factor from the latest root lookup. One instance that
    /// serves interleaved requests therefore shares these fields between them.
    /// </summary>
    public class FinderV1 : IFinder
    {
        /// <summary>
        /// Set by GetElements from its argument. The other entry points take the main window handle
        /// as a parameter and do not update this field.
        /// </summary>
        public IntPtr mainWindowHandle;

        /// <summary>
        /// Divisor for element and window rectangles. GetAutomationRootElementFromHandle writes it
        /// as 1 when CommonUtil.DisableScaleFactor is set, or otherwise as the monitor factor of
        /// the main window. Until that runs it holds the double default of 0.
        /// </summary>
        protected double windowScaleFactor;

        /// <summary>
        /// Receives the attribute names of each request passed to GetElements. ClearState empties
        /// it.
        /// </summary>
        public List<string> additionalKeys = new List<string>();
        /// <summary>
        /// Last request stored by GetElements. When useTransactionCache is true, the cache-aware
        /// WalkThroughCollection overloads and GenerateMarks read its finder_request_id.
        /// GenerateElementInformation reads its step and flow id. Those paths therefore need
        /// GetElements to have run on this instance first.
        /// </summary>
        public Request request = null;
        /// <summary>
        /// Raw UIA property id passed to GetCurrentPropertyValue for validation-tip marks, both in
        /// the GenerateMarks overloads and in the live multi-find WalkThroughCollection.
        /// </summary>
        private const int LEGACYIACCESSIBLEVALUEID = 30093;
        /// <summary>
        /// Chooses the element cache. When true, marks get lookup ids from ElementLookupCacheV2
        /// under request.finder_request_id, and only that id's entries are removed before a new
        /// set. When false, the static ElementLookUpCache is cleared and refilled. It starts false,
        /// and nothing in this class assigns it again.
        /// </summary>
        protected bool useTransactionCache = false;

        /// <summary>
        /// Entry point for a single request. It enables accessibility through the root lookup and
        /// stores the request. It then either returns one first match through FindFirstResponse, or
        /// runs the keyed FindAll over all descendants of the automation root and turns the results
        /// into cached marks. A success gives serialized JSON with status 200. Disabled
        /// accessibility and other failures give a 500 JSON, a null search result gives 404, and
        /// cancellation gives null.
        /// </summary>
        public string GetElements(IntPtr hWnd, IntPtr mainWindowHandle, Request request, CancellationToken token)
        {
            try
            {
                var automation = AutomationUtil.GetAutomation();

                this.mainWindowHandle = mainWindowHandle;

                // The hash code only labels this request's log lines so that concurrent requests
                // can be told apart in the log. It plays no part in the search.
                int tokenhashcode = token.GetHashCode();
                // Besides returning the shared root, this call sets windowScaleFactor and enables
                // accessibility on the window's process, so it has to run before any marks are
                // generated.
                var automationRootElement =
                    GetAutomationRootElementFromHandle(hWnd, mainWindowHandle, out var isWindowAccessibilityEnabled);

                if (!isWindowAccessibilityEnabled)
                    return CommonUtil.DummyResponse(500, request.step, request.flow_id,
                        TaldabexConstants.INTERNAL_ERROR, "Application accessibility is not enabled");
                // The request is stored only after the accessibility check passes. A 500 from the
                // check above therefore leaves the previous request on the instance for later
                // cache calls.
                this.request = request;

                if (request.attributes != null)
                {
                    foreach (var additionalKey in request.attributes)
                    {
                        Log.Log.DebugFormat("FinderV2:AdditionalProperty is {0} with type {1} and value {2}",
                            additionalKey.attribute, additionalKey.type, additionalKey.value);
                        // additionalKeys is an instance list that is never cleared, so keys pile
                        // up across calls on the same finder.
                        additionalKeys.Add(additionalKey.attribute);
                    }
                }

                // The first-match path searches with request.lookup_scope. The FindAll below
                // always uses Descendants from the root, so in this method lookup_scope affects
                // only the first-match path.
                if (request.lookup_first_element)
                {
                    Log.Log.Debug("Finding element using FindFirst");
                    return FindFirstResponse(hWnd, mainWindowHandle, automation, automationRootElement, request);
                }

                // The token is passed on, so each key attempt inside FindAll checks for
                // cancellation before its search. A cancel there reaches the
                // OperationCanceledException handler and makes this method return null.
                var automationElementArray =
                    FindAll(request, mainWindowHandle, automationRootElement, TreeScope.TreeScope_Descendants, automation,
                        token);

                // FindAll returns an empty array rather than null when a search ran, so a 404 here
                // comes only from a null result. An empty array produces a 200 with no marks.
                if (automationElementArray == null)
                {
                    Log.Log.WarnFormat("No element found for token {0} and step {1}", tokenhashcode, request.step);
                    return CommonUtil.DummyResponse(404, request.step, request.flow_id,
                        TaldabexConstants.ELEMENT_NOTFOUND);
                }

                Log.Log.DebugFormat("lookup completed and found {0} elements for token {1} and step {2}. Starting marks creation", automationElementArray.Length, tokenhashcode, request.step);
                // With addElementToCache true, the cache is reset before the marks are built, and
                // each mark's lookup_id is the id under which its element was just added. For
                // example, three matches give three marks whose ids a later GetElementsByCondition
                // or ProcessFoundElement call can send back as lookup_id.
                var marks = WalkThroughCollection(automationElementArray, true, automation, token);

                Log.Log.Debug("marks created");
                // The public CreateResponse adds window details and finder_request_id before the
                // response is serialized.
                return CreateResponse(hWnd, mainWindowHandle, request, marks);
            }
            catch (OperationCanceledException e)
            {
                // Cancellation returns null instead of an error JSON. Callers must treat null as
                // cancelled.
                Log.Log.DebugFormat("an opeartion is cancelled for step: {0}| token:{1} ", request.step,
                    e.CancellationToken.GetHashCode());
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the root lookup or from building marks, is
                // logged in full and answered with a 500 that carries the request's step and flow
                // id.
                Log.Log.Error(ex.ToString());
                return CommonUtil.DummyResponse(500, request.step, request.flow_id, TaldabexConstants.INTERNAL_ERROR);
            }
        }

        /// <summary>
        /// Answers a request with at most one element. The first match from FindFirst, tried by
        /// automation id, then name, then control type alone, is wrapped in a list and turned into
        /// cached marks. A miss becomes an empty list, so the caller gets a 200 response with no
        /// marks instead of a 404, and the element cache is still reset.
        /// </summary>
        public string FindFirstResponse(IntPtr hWnd, IntPtr mainWindowHandle, IUIAutomation automation,
            IUIAutomationElement automationRootElement, Request request)
        {
            IUIAutomationElement automationElementFindFirst = null;
            // lookup_scope is cast straight to a UIA TreeScope, so the request must carry a valid
            // TreeScope flag value such as Children or Descendants.
            var treeScope = (TreeScope)request.lookup_scope;

            // No token is passed, so FindFirst runs with the default token and cannot be cancelled
            // from here.
            automationElementFindFirst =
                FindFirst(request, mainWindowHandle, automationRootElement, treeScope, automation);
            List<IUIAutomationElement> automationElements;
            if (automationElementFindFirst != null)
            {
                automationElements = new List<IUIAutomationElement> { automationElementFindFirst };
            }
            else
                automationElements = new List<IUIAutomationElement>();

            // This list overload runs with isValidationTip false and checks no token, so the found
            // element is marked and cached without any cancellation point.
            List<MarksV1> marks =
                WalkThroughCollection(automationElements, true, automation, false, CancellationToken.None);
            return CreateResponse(hWnd, mainWindowHandle, request, marks);
        }

        /// <summary>
        /// Single-request search that honours lookup_scope and lookup_id, unlike GetElements. It
        /// does not store the request on the instance, does not collect attribute keys and takes no
        /// token. A null search result gives 404, any exception gives 500, and otherwise the caller
        /// gets a 200 JSON.
        /// </summary>
        public string GetElementsByCondition(IntPtr hWnd, IntPtr mainWindowHandle, string utfString, Request request)
        {
            try
            {
                var automation = AutomationUtil.GetAutomation();
                var automationRootElement =
                    GetAutomationRootElementFromHandle(hWnd, mainWindowHandle, out var isWindowAccessibilityEnabled);
                if (!isWindowAccessibilityEnabled)
                    return CommonUtil.DummyResponse(500, request.step, request.flow_id,
                        INTERNAL_ERROR, "Application accessibility is not enabled");

                // The request's integer is cast once, and the same scope serves both the
                // custom-child check and the FindAll below.
                var treeScope = (TreeScope)request.lookup_scope;

                var source = automationRootElement;
                // A positive lookup_id makes the cached element the search root, so the search
                // stays under an element found earlier.
                if (request.lookup_id > 0)
                {
                    Log.Log.Debug("looking up cache for element");
                    // The cached wrapper is unwrapped to the raw UIA element. Any exception from
                    // the lookup or the cast ends in the 500 response below.
                    source = (IUIAutomationElement)ElementLookUpCache.getElement(request.lookup_id).getElement();
                    Log.Log.DebugFormat("looking up cache lookupid:{0} | controltype:{1}", request.lookup_id,
                        source.CurrentControlType);
                }

                // Control type 50025 under a parent of the same type, with Children scope, is
                // found by walking direct children with the tree walker instead of a FindAll
                // property search.
                if (source.CurrentControlType == FinderConstants.CustomControlType && request.control_type_id == FinderConstants.CustomControlType && treeScope == TreeScope.TreeScope_Children)
                {
                    Log.Log.Debug("need to look up child custom control type from parent custom control type");
                    // lookup_first_element makes GetChildrenBy stop at the first matching child,
                    // so the response then holds at most one mark.
                    var customChildren = GetChildrenBy(source, FinderConstants.CustomControlType, request.lookup_first_element, automation);
                    Log.Log.DebugFormat("custom children: {0}", customChildren.Count);
                    // These marks are cached like the FindAll results, so the custom children also
                    // get lookup ids. The loop checks no token.
                    var marksCustom = WalkThroughCollection(customChildren, true, automation, false, CancellationToken.None);
                    Log.Log.Debug("marks created");
                    return CreateResponse(hWnd, mainWindowHandle, request, marksCustom);
                }

                Log.Log.Debug("beginning to look up element");
                IUIAutomationElementArray automationElementArray = null;
                // The FindFirst path searches from source too, so a lookup_id narrows it to the
                // element found earlier.
                if (request.lookup_first_element)
                {
                    // Returns at once, because the first-match path builds its own response. A
                    // miss there yields a 200 with no marks rather than the 404 below.
                    return FindFirstResponse(hWnd, mainWindowHandle, automation, source, request);
                }
                else
                    automationElementArray =
                        FindAll(request, mainWindowHandle, source, treeScope, automation);


                if (automationElementArray == null)
                {
                    Log.Log.WarnFormat("No element found for step {0}", request.step);
                    return CommonUtil.DummyResponse(404, request.step, request.flow_id,
                        ELEMENT_NOTFOUND);
                }

                Log.Log.Debug("look up completed. starting marks creation");

                // This array overload gets the default token, so mark generation here cannot be
                // cancelled either.
                var marks = WalkThroughCollection(automationElementArray, true, automation);
                return CreateResponse(hWnd, mainWindowHandle, request, marks);
            }
            catch (Exception ex)
            {
                Log.Log.Error(ex.ToString());
                return CommonUtil.DummyResponse(500, request.step, request.flow_id, INTERNAL_ERROR);
            }
        }

        /// <summary>
        /// Finds one element again from stored identifying data, trying keys from the most precise
        /// to the broadest, and wraps the result. Only cancellation is caught, and it returns null.
        /// Any other exception from the automation calls outside the cache lookup reaches the
        /// caller.
        /// </summary>
        public IUIElement ProcessFoundElement(IntPtr hWnd, string message, Request request,
            CancellationToken token = default)
        {
            try
            {
                IUIAutomation automation = AutomationUtil.GetAutomation();
                // The search root is the shared automation root, not a subtree of hWnd. This
                // method neither enables accessibility nor sets windowScaleFactor itself.
                IUIAutomationElement automationRootElement = AutomationUtil.GetAutomationRootElement();
              
                Log.Log.DebugFormat("Processing Found Element with token {0}", token.GetHashCode());
                IUIAutomationElement element = null;

                // The keys are tried in order: cached lookup id, runtime id, automation id with
                // control type, name with control type, and finally control type with an exact
                // rectangle. The first one that finds an element wins.
                if (request.lookup_id > 0)
                {
                    Log.Log.DebugFormat("looking up cache for with lookupid {0}", request.lookup_id);
                    try
                    {
                        // Errors from the cache or from reading the rectangle are caught just
                        // below, so a stale or missing entry only moves the search on to the next
                        // key.
                        element = (IUIAutomationElement)ElementLookUpCache.getElement(request.lookup_id).getElement();
                        tagRECT rect = element.CurrentBoundingRectangle;
                        // A cached element whose rectangle is all zero is treated as gone, and the
                        // search falls through to the other keys below.
                        if (rect.bottom == 0 && rect.left == 0 && rect.right == 0 && rect.top == 0)
                        {
                            element = null;
                        }


                    }
                    catch (Exception exc)
                    {
                        Log.Log.Error(exc);
                        element = null;
                    }
                }

                // This check assumes runtime_id is not null. A null value throws here, and only
                // cancellation is caught in this method.
                if (element == null && request.runtime_id.Length > 0)
                {
                    // The runtime id condition compares the whole id array, so the element is
                    // found only if it still has the runtime id it had when it was recorded.
                    var runtimePropertyCondition =
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_RuntimeIdPropertyId, request.runtime_id);
                    Log.Log.Debug("ProcessFoundElement: Findfirst using Runtime ID");

                    token.ThrowIfCancellationRequested();
                    element = automationRootElement.FindFirst(TreeScope.TreeScope_Descendants,
                        runtimePropertyCondition);
                }


                if (element == null && !String.IsNullOrWhiteSpace(request.automation_id))
                {
                    // The two conditions are joined by AND. The automation id alone could match
                    // several controls, so the control type narrows the result before
                    // FindElementsByCondition applies the bounding-box rule.
                    IUIAutomationCondition[] automationIdConditionList = new IUIAutomationCondition[2];
                    automationIdConditionList[0] =
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                            request.automation_id);
                    automationIdConditionList[1] =
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                            request.control_type_id);

                    var automationIdCondition =
                        automation.CreateAndConditionFromArray((Array)automationIdConditionList);
                    element = FindElementsByCondition(automationRootElement, automationIdCondition, request,
                        "automation_id", request.automation_id, token);
                }

                if (element == null && !String.IsNullOrWhiteSpace(request.name))
                {
                    var nameConditionList = new IUIAutomationCondition[2];
                    nameConditionList[0] =
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, request.name);
                    nameConditionList[1] =
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                            request.control_type_id);
                    // Same AND pairing as the automation id step, with the name in place of the
                    // automation id.
                    var nameCondition = automation.CreateAndConditionFromArray((Array)nameConditionList);
                    element = FindElementsByCondition(automationRootElement, nameCondition, request, "name",
                        request.name, token);
                }

                if (element == null)
                {
                    // The last resort uses request.type as the control type, not control_type_id,
                    // and it needs an exact four-edge rectangle match.
                    element = GetElementFromBoundingRectangle(request, automation, automationRootElement, token);
                }


                // The element is wrapped even when every strategy failed, so callers can receive a
                // wrapper around null.
                return new UIAutomationElement(element);
            }
            catch (OperationCanceledException e)
            {
                Log.Log.DebugFormat("an opeartion is cancelled for step: {0}| token:{1} ", request.step,
                    e.CancellationToken.GetHashCode());
                return null;
            }
        }

        /// <summary>
        /// Clears only the static ElementLookUpCache. Entries in ElementLookupCacheV2 and the
        /// instance fields are left as they are.
        /// </summary>
        public void CleanUp()
        {
            ElementLookUpCache.clearCache();
        }

        /// <summary>
        /// Forgets the request and the attribute keys gathered from it.
        /// </summary>
        public void ClearState()
        {
            request = null;
            additionalKeys.Clear();
        }

        /// <summary>
        /// Returns the first element in array order whose rectangle equals the request's rect
        /// fields, and ignores later matches. The key argument appears only in the log line.
        /// </summary>
        private IUIAutomationElement FilterElementsWithBoundingBox(IUIAutomationElementArray elementCollection,
            Request request, string key, CancellationToken token = default)
        {
            for (int counter = 0; counter < elementCollection.Length; counter++)
            {
                token.ThrowIfCancellationRequested();
                var automationElement = elementCollection.GetElement(counter);
                var rect = automationElement.CurrentBoundingRectangle;
                // All four edges must match exactly, in unscaled screen pixels. A 1-pixel shift
                // misses.
                if (rect.left == request.rect_left && rect.top == request.rect_top &&
                    rect.right == request.rect_right && rect.bottom == request.rect_bottom)
                {
                    Log.Log.DebugFormat("Found a Match by {0} and bounding box {1} {2} {3} {4}", key,
                        request.rect_left, request.rect_top, request.rect_right, request.rect_bottom);
                    return automationElement;
                }
            }

            return null;
        }

        /// <summary>
        /// An empty but non-null array passes both length checks and also returns null. The key and
        /// value arguments only feed the log messages.
        /// </summary>
        private IUIAutomationElement FindElementsByCondition(IUIAutomationElement automationRootElement,
            IUIAutomationCondition condition, Request request, string key, string value,
            CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            // A single match is returned without checking its rectangle. Only several matches are
            // narrowed by the exact bounding box, and if none fits exactly the result is null.
            var foundChildElements = automationRootElement.FindAll(TreeScope.TreeScope_Descendants, condition);
            if (foundChildElements == null)
            {
                Log.Log.WarnFormat("No element was found for key {0} and value {1}", key, value);
                return null;
            }
            else if (foundChildElements.Length == 1)
            {
                Log.Log.DebugFormat("ProcessFoundElement: Found a Match by {0} and Bounding Rectangle {1} {2} {3} {4} {5}", key, value,
                     request.rect_left, request.rect_top, request.rect_right, request.rect_bottom);
                return foundChildElements.GetElement(0);
            }
            else if (foundChildElements.Length > 1)
            {
                var element = FilterElementsWithBoundingBox(foundChildElements, request, key, token);
                if (element != null)
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every descendant whose control type is request.type for the exact rectangle. The
        /// catch takes every exception type, so a cancellation raised inside the loop is logged
        /// here and returns null. It never reaches the cancellation handler in ProcessFoundElement.
        /// </summary>
        private IUIAutomationElement
            GetElementFromBoundingRectangle(Request request, IUIAutomation automation,
                IUIAutomationElement automationRootElement, CancellationToken token = default)
        {
            try
            {
                var typeCondition =
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, request.type);
                IUIAutomationElementArray found = automationRootElement.FindAll(TreeScope.TreeScope_Descendants,
                    typeCondition);
                if (found == null)
                {
                    Log.Log.WarnFormat("No element was found for token {0} and step {1}", token.GetHashCode(),
                        request.step);
                    return null;
                }

                Log.Log.InfoFormat("ControlTypeId lookup found {0} elements", found.Length);

                for (int i = 0; i < found.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var element = found.GetElement(i);
                    var rect = element.CurrentBoundingRectangle;


                    Log.Log.DebugFormat("Element {0} {1} {2} {3} {4}", element.CurrentName, rect.left, rect.right,
                        rect.top, rect.bottom);

                    // Same exact four-edge match, tried over every element of request.type. Any
                    // UIA error is logged and treated as not found.
                    if (rect.left == request.rect_left && rect.top == request.rect_top &&
                        rect.right == request.rect_right && rect.bottom == request.rect_bottom)
                    {
                        Log.Log.DebugFormat("Found a Match {0} {1} {2} {3}", request.rect_left, request.rect_top,
                            request.rect_right, request.rect_bottom);
                        return element;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Log.InfoFormat(e.ToString());
            }

            return null;
        }

        #region Find listners

        /// <summary>
        /// Builds the AND parts shared by every FindAll key attempt: the control type plus one
        /// condition for each supported "=" attribute. For example, the attributes class_name =
        /// "Edit" and name ~ "Save" give two conditions, control type and class name. The name
        /// attribute adds nothing, because name is not handled here and its operator is not "=".
        /// </summary>
        protected List<IUIAutomationCondition> getCSSConditions(Request request, IUIAutomation automation)
        {
            List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
            // Control type is always the first condition, so every search in FindAll stays limited
            // to that type.
            conditionArray.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                request.control_type_id));
            // Without attributes the list holds only the control type, and that is exactly what
            // the final FindAll fallback then searches for.
            if (request.attributes == null || request.attributes.Count == 0)
            {
                return conditionArray;
            }

            foreach (CalbeFen.Contract.AdditionalProperty attribute in request.attributes)
            {
                // Attribute names are compared with the lower-cased enum names. Only "="
                // attributes become conditions, and other operators are ignored here.
                if (attribute.attribute.Equals(PROPERTIES.class_name.ToString().ToLower()) &&
                    attribute.type.Equals("="))
                {
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ClassNamePropertyId, attribute.value));
                }

                if (attribute.attribute.Equals(PROPERTIES.help_text.ToString().ToLower()) &&
                    attribute.type.Equals("="))
                {
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_HelpTextPropertyId, attribute.value));
                }

                if (attribute.attribute.Equals(PROPERTIES.is_enabled.ToString().ToLower()) &&
                    attribute.type.Equals("="))
                {
                    // is_enabled and is_offscreen become boolean conditions. A value of "true" in
                    // any case gives true, and anything else, including "1", gives false.
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsEnabledPropertyId,
                            attribute.value.ToString().ToLower().Equals("true")));
                }

                if (attribute.attribute.Equals(PROPERTIES.is_offscreen.ToString().ToLower()) &&
                    attribute.type.Equals("="))
                {
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsOffscreenPropertyId,
                            attribute.value.ToString().ToLower().Equals("true")));
                }

                // value_pattern is compared with the element's Value property exactly as given. A
                // default UIA property condition folds no case.
                if (attribute.attribute.Equals(PROPERTIES.value_pattern.ToString().ToLower()) &&
                    attribute.type.Equals("="))
                {
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ValueValuePropertyId, attribute.value));
                }
            }

            return conditionArray;
        }

        /// <summary>
        /// Searches under element within treeScope, trying one key at a time, each ANDed with the
        /// getCSSConditions parts. It returns the collection from the last attempt made. That can
        /// be a non-empty array, an empty array when even the control-type fallback matched
        /// nothing, or null when the automation call itself returned null.
        /// </summary>
        protected IUIAutomationElementArray FindAll(Request request, IntPtr mainWindowHandle,
            IUIAutomationElement element, TreeScope treeScope, IUIAutomation automation,
            CancellationToken token = default)
        {
            int tokenhashcode = token.GetHashCode();
            Log.Log.DebugFormat("FindAll with token {0}", tokenhashcode);
            int lookupLength = 0;
            IUIAutomationElementArray elementCollection = null;
            int pid = GetWindowProcessID(mainWindowHandle);

            List<IUIAutomationCondition> mainConditionArray =
                getCSSConditions(request, automation);

            // Each key is tried only while earlier ones found nothing: automation id, then name,
            // class name, help text, and finally the control type with the CSS conditions alone.
            if (!String.IsNullOrWhiteSpace(request.automation_id))
            {
                // Each attempt copies mainConditionArray into a fresh list, so the key condition
                // added here is not carried into the AND of the next attempt.
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                conditionArray =
                    conditionArray.Concat(mainConditionArray).ToList();

                Log.Log.DebugFormat("find using Automation ID: {0} Token:{1}", request.automation_id, tokenhashcode);
                conditionArray.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                    request.automation_id));
                token.ThrowIfCancellationRequested();
                // The whole list is passed in, for example control type, class name and automation
                // id, so an element must meet every condition to be returned.
                elementCollection = element.FindAll(treeScope, automation.CreateAndConditionFromArray(conditionArray.ToArray()));
                // A null result counts as zero matches, so the next key is still tried.
                lookupLength = (elementCollection != null ? elementCollection.Length : 0);
            }

            // Name uses IsNullOrEmpty, so a name made only of spaces is still searched. The other
            // keys skip whitespace-only values.
            if (lookupLength == 0 && !String.IsNullOrEmpty(request.name))
            {
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                conditionArray =
                    conditionArray.Concat(mainConditionArray).ToList();

                Log.Log.DebugFormat("find using Name: {0} Token:{1}", request.name, tokenhashcode);
                conditionArray.Add(
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, request.name));
                token.ThrowIfCancellationRequested();
                elementCollection = element.FindAll(treeScope, automation.CreateAndConditionFromArray(conditionArray.ToArray()));
                lookupLength = (elementCollection != null ? elementCollection.Length : 0);
            }

            if (lookupLength == 0 && !String.IsNullOrWhiteSpace(request.class_name))
            {
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                conditionArray =
                    conditionArray.Concat(mainConditionArray).ToList();

                Log.Log.DebugFormat("find using ClassName: {0} Token:{1}", request.class_name, tokenhashcode);
                conditionArray.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ClassNamePropertyId,
                    request.class_name));
                token.ThrowIfCancellationRequested();
                elementCollection = element.FindAll(treeScope, automation.CreateAndConditionFromArray(conditionArray.ToArray()));
                lookupLength = (elementCollection != null ? elementCollection.Length : 0);
            }

            if (lookupLength == 0 && !String.IsNullOrWhiteSpace(request.help_text))
            {
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                conditionArray =
                    conditionArray.Concat(mainConditionArray).ToList();

                Log.Log.DebugFormat("find using HelpText: {0} Token:{1}", request.help_text, tokenhashcode);
                conditionArray.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_HelpTextPropertyId,
                    request.help_text));
                token.ThrowIfCancellationRequested();
                elementCollection = element.FindAll(treeScope, automation.CreateAndConditionFromArray(conditionArray.ToArray()));
                lookupLength = (elementCollection != null ? elementCollection.Length : 0);
            }

            // As a last resort, every element of the control type that meets the CSS conditions is
            // returned. This can be many elements.
            if (lookupLength == 0)
            {
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                conditionArray =
                    conditionArray.Concat(mainConditionArray).ToList();
                Log.Log.DebugFormat("find using ControlType: {0} Token:{1}", request.control_type_id, tokenhashcode);
                token.ThrowIfCancellationRequested();
                elementCollection = element.FindAll(treeScope, automation.CreateAndConditionFromArray(conditionArray.ToArray()));
            }

            // Earlier non-empty results are never overwritten, because each later key runs only
            // while lookupLength is still 0.
            return elementCollection;
        }

        /// <summary>
        /// Virtual first-match counterpart of FindAll with fewer keys: automation id, then name,
        /// then control type alone. Unlike FindAll it ignores the request's attributes, class name
        /// and help text, so these never narrow a first-match search.
        /// </summary>
        public virtual IUIAutomationElement FindFirst(Request request, IntPtr mainWindowHandle,
            IUIAutomationElement element, TreeScope treeScope, IUIAutomation automation,
            CancellationToken token = default)
        {
            int controlTypeId = request.control_type_id;
            // Two slots: the looked-up property and the control type.
            IUIAutomationCondition[] conditionArray = new IUIAutomationCondition[2];
            IUIAutomationElement foundElement = null;
            int pid = GetWindowProcessID(mainWindowHandle);

            if (!String.IsNullOrWhiteSpace(request.automation_id))
            {
                conditionArray[0] =
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                        request.automation_id);
                conditionArray[1] = automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    controlTypeId);
                Log.Log.Debug("Looking up by Automation ID " + request.automation_id);
                token.ThrowIfCancellationRequested();
                // FindFirst returns the first match in UIA search order within treeScope, or null.
                // A null lets the name step run.
                foundElement =
                    element.FindFirst(treeScope, automation.CreateAndConditionFromArray(conditionArray));
            }

            if (foundElement == null && !String.IsNullOrEmpty(request.name))
            {
                Log.Log.DebugFormat("Looking up by Name: {0}", request.name);
                // Both slots are overwritten in place, so the automation id condition does not
                // carry over into the name search.
                conditionArray[0] =
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, request.name);
                conditionArray[1] = automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    controlTypeId);
                token.ThrowIfCancellationRequested();
                foundElement =
                    element.FindFirst(treeScope, automation.CreateAndConditionFromArray(conditionArray));
            }

            if (foundElement == null)
            {
                Log.Log.DebugFormat("Looking up by ControlType: {0}", controlTypeId);
                // The fallback uses a fresh one-slot array with only the control type.
                conditionArray = new IUIAutomationCondition[1];
                conditionArray[0] = automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    controlTypeId);
                token.ThrowIfCancellationRequested();
                foundElement =
                    element.FindFirst(treeScope, automation.CreateAndConditionFromArray(conditionArray));
            }

            return foundElement;
        }

        /// <summary>
        /// Builds the response object for the public CreateResponse. GetTargetWindowSize returns
        /// the window's show state, which is compared with SW_SHOWMINIMIZED below, and fills
        /// windowRect with the window bounds.
        /// </summary>
        protected ResponseV1 CreateResponse(IntPtr hWnd, List<MarksV1> marks, int currentStep, string flowId,
            CancellationToken token = default)
        {
            int targetWindowType;

            CalbeFen.Win32.NativeMethods.RECT windowRect;
            int left, right;
            targetWindowType = CommonUtil.GetTargetWindowSize(hWnd, out windowRect, out left,
                out right);

            // The window rectangle is scaled by the same factor that GenerateMarks uses for
            // element rectangles, so root and element coordinates share one space.
            CommonUtil.ScaleWindowRect(ref windowRect, windowScaleFactor);
           

            var response = new ResponseV1
            {
                step = currentStep,
                status = 200,
                flow_id = flowId,
                marksHierarchy = marks
            };

            // When the window is shown minimized, the marks are dropped from the response and only
            // the window bounds are sent.
            if (targetWindowType == WndTrigger.SW_SHOWMINIMIZED)
            {
                response.marksHierarchy = new List<MarksV1>();
            }

            token.ThrowIfCancellationRequested();
            // The handle is sent as the decimal string that IntPtr.ToString produces.
            response.wnd_handle = hWnd.ToString();
            response.RootBottom = windowRect.Bottom;
            response.RootLeft = windowRect.Left;
            response.RootRight = windowRect.Right;
            response.RootTop = windowRect.Top;

            return response;
        }


        /// <summary>
        /// Builds marks for a plain list without touching any element cache, so the marks carry no
        /// lookup id. The token is checked before each element, while GenerateMarks itself gets
        /// CancellationToken.None, so a cancel takes effect only between elements.
        /// </summary>
        public List<MarksV1> WalkThroughCollection(List<IUIAutomationElement> elementCollection,
            CancellationToken token = default)
        {
            var marks = new List<MarksV1>();
            var treeWalker = AutomationUtil.GetAutomation().ControlViewWalker;
            Log.Log.DebugFormat("Element Collection Length: {0}", elementCollection.Count);

            foreach (var automationElement in elementCollection)
            {
                token.ThrowIfCancellationRequested();
                // Elements are not cached here, and every mark gets counter 0.
                var mark = GenerateMarks(treeWalker, automationElement, false, 0, AutomationUtil.GetAutomation(),
                    false, CancellationToken.None);
                marks.Add(mark);
            }

            return marks;
        }

        /// <summary>
        /// Array overload used by the FindAll paths. It resets the chosen cache once before the
        /// loop, then passes addElementToCache to GenerateMarks so that each element is added and
        /// gets a fresh lookup id.
        /// </summary>
        public List<MarksV1> WalkThroughCollection(IUIAutomationElementArray elementCollection, bool addElementToCache,
            IUIAutomation automation, CancellationToken token = default)
        {
            var marks = new List<MarksV1>();

            // The cache is reset before a new set is added, so lookup ids from an earlier search
            // stop resolving. With the transaction cache, only entries under this
            // finder_request_id are removed.
            if (addElementToCache)
            {
                if (useTransactionCache)
                {
                    // finder_request_id is read from this.request, so with the transaction cache a
                    // null request throws a NullReferenceException here.
                    ElementLookupCacheV2.Instance.RemoveElement(request.finder_request_id, null);
                }
                else
                    ElementLookUpCache.clearCache();
            }

            var treeWalker = automation.ControlViewWalker;


            // Cancellation is checked before each element. GenerateMarks gets
            // CancellationToken.None, so no single mark is interrupted partway.
            for (int counter = 0; counter < elementCollection.Length; counter++)
            {
                token.ThrowIfCancellationRequested();
                var automationElement = elementCollection.GetElement(counter);
                var mark = GenerateMarks(treeWalker, automationElement, addElementToCache, counter, automation,
                    false, CancellationToken.None);

                marks.Add(mark);
            }

            Log.Log.DebugFormat("element collection length : {0} marks count: {1} for token {2}",
                elementCollection.Length, marks.Count, token.GetHashCode());
            return marks;
        }

        /// <summary>
        /// List overload with a validation-tip flag. It resets the cache the same way as the array
        /// overload and passes isValidationTip to every mark, which then also reads the
        /// LegacyIAccessible value.
        /// </summary>
        public List<MarksV1> WalkThroughCollection(List<IUIAutomationElement> elements, bool addElementToCache,
            IUIAutomation automation, bool isValidationTip = false, CancellationToken token = default)
        {
            var marks = new List<MarksV1>();

            if (addElementToCache)
            {
                if (useTransactionCache)
                {
                    ElementLookupCacheV2.Instance.RemoveElement(request.finder_request_id, null);
                }
                else
                    ElementLookUpCache.clearCache();
            }

            var treeWalker = automation.ControlViewWalker;


            // Walks a materialized list. Unlike the array overload, this one never checks for
            // cancellation.
            for (int counter = 0; counter < elements.Count(); counter++)
            {
                // ElementAt on a List uses its indexer, so the elements are marked in list order.
                var mark = GenerateMarks(treeWalker, elements.ElementAt(counter), addElementToCache, counter,
                    automation, isValidationTip);
                marks.Add(mark);
            }

            return marks;
        }

        /// <summary>
        /// Builds one mark for a live element. It fetches the parent and siblings through the
        /// walker with cached properties, computes sibling indexes, fills the fields through the
        /// property-reading overload, then may register the element in the lookup cache. The token
        /// is checked only after the mark is built, so a cancel skips the cache step but not the
        /// walker calls.
        /// </summary>
        public virtual MarksV1 GenerateMarks(IUIAutomationTreeWalker walker, IUIAutomationElement element,
            bool addElementToCache, int counter, IUIAutomation automation, bool isValidationTip = false,
            CancellationToken token = default)
        {
            // The cache request preloads control type, name, automation id and localized control
            // type for the parent and siblings. This saves a cross-process call per property when
            // the marks read them.
            var cacheRequest =GetCacheRequestForGenerateMarks();
            var parent = walker.GetParentElementBuildCache(element, cacheRequest);
            var nextSibling = walker.GetNextSiblingElementBuildCache(element, cacheRequest);
            var previousSibling = walker.GetPreviousSiblingElementBuildCache(element, cacheRequest);
            // The index counts the siblings to the left under the ControlView walker, so it
            // matches the tree that the walker returns for parent and siblings.
            var index = element.GetElementIndexRelativeToSiblingsOnLeft(walker);
            // parentIndex is the parent's position among its own left siblings, and it is later
            // sent as p_index.
            var parentIndex = parent.GetElementIndexRelativeToSiblingsOnLeft(walker);
            var mark = GenerateMarks(element, parent, nextSibling, previousSibling, index, parentIndex,
                isValidationTip);
            token.ThrowIfCancellationRequested();
            // The lookup id comes from adding the element to the cache, which lets later requests
            // find the same element through lookup_id.
            if (addElementToCache)
            {
                if (useTransactionCache)
                {
                    // AddOrUpdateElement returns the id stored in lookup_id. The entry is filed
                    // under this.request.finder_request_id, so the next reset for that id removes
                    // it.
                    mark.lookup_id = ElementLookupCacheV2.Instance.AddOrUpdateElement(request.finder_request_id,
                        new CalbeFen.UIAutomationElement(element));
                }
                else
                    mark.lookup_id = ElementLookUpCache.addElement(new UIAutomationElement(element));
            }

            return mark;
        }

        /// <summary>
        /// Fills a MarksV1 from a live element and its neighbours already fetched. Most text
        /// properties go through ElementPropertiesCache keyed by the element's unique id. Framework
        /// id, ARIA role, the offscreen and enabled flags and the value pattern are read directly.
        /// Parent and sibling fields are filled only for non-null neighbours, and the rect fields
        /// stay 0 when the rectangle cannot be read.
        /// </summary>
        public MarksV1 GenerateMarks(IUIAutomationElement uiElement, IUIAutomationElement parent,
            IUIAutomationElement nextSibling, IUIAutomationElement previousSibling, int index, int parentIndex
            , bool isValidationTip = false)
        {
            // The runtime id is the key for the per-element property cache below. Elements with
            // the same runtime id share cached property values.
            var runtimeID = CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId, uiElement);
            var uniqueId = CommonUtil.CreateUniqueId(runtimeID);
            // The Value pattern's text is read once here and sent as value_pattern.
            var patternValue = CommonUtil.GetPatternValue(uiElement,
                UIA_PropertyIds.UIA_ValueValuePropertyId);
            Finder.ElementPropertiesCache elementproperties = Finder.ElementPropertiesCache.Instance();
            // index is the element's position among its left siblings, as a string. is_offscreen
            // and is_enabled are the ToString of the raw property value that GetPropertyValue
            // returns.
            var mark = new MarksV1
            {
                index = index.ToString(),
                automation_id = elementproperties.Get(UIA_PropertyIds.UIA_AutomationIdPropertyId, uniqueId, uiElement),
                control_type_name =
                    elementproperties.Get(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId, uniqueId, uiElement),
                name = elementproperties.Get(UIA_PropertyIds.UIA_NamePropertyId, uniqueId, uiElement),
                framework_id = uiElement.CurrentFrameworkId,
                help_text = elementproperties.Get(UIA_PropertyIds.UIA_HelpTextPropertyId, uniqueId, uiElement),
                aria_role = uiElement.CurrentAriaRole,
                type = elementproperties.Get(UIA_PropertyIds.UIA_ControlTypePropertyId, uniqueId, uiElement),
                runtime_id = (int[])runtimeID,
                class_name = elementproperties.Get(UIA_PropertyIds.UIA_ClassNamePropertyId, uniqueId, uiElement),
                is_offscreen = CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_IsOffscreenPropertyId, uiElement)
                    .ToString(),
                is_enabled = CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_IsEnabledPropertyId, uiElement)
                    .ToString(),
                value_pattern = patternValue
            };
            // Validation-tip marks also carry element_text from the LegacyIAccessible value and
            // set isValidationTip.
            if (isValidationTip)
            {
               
                // Reads the LegacyIAccessible value through its raw property id. ToString throws
                // if the property comes back null.
                mark.element_text = uiElement.GetCurrentPropertyValue(LEGACYIACCESSIBLEVALUEID).ToString();
                mark.isValidationTip = true;
            }

            if (parent != null)
            {
                // The parent's unique id is derived the same way as the element's, so its
                // properties are read through the same property cache.
                var parentUniqueId = CommonUtil.CreateUniqueId(
                    CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId, parent));
                mark.p_name = elementproperties.Get(UIA_PropertyIds.UIA_NamePropertyId, parentUniqueId, parent);
                mark.p_automation_id = elementproperties.Get(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                    parentUniqueId, parent);
                mark.p_control_type =
                    elementproperties.Get(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId, parentUniqueId, parent);
                mark.p_type = elementproperties.Get(UIA_PropertyIds.UIA_ControlTypePropertyId, parentUniqueId, parent);
                // p_index is set together with the other parent fields, so it stays unset when
                // there is no parent.
                mark.p_index = parentIndex.ToString();
            }

            if (nextSibling != null)
            {
                // The sibling blocks mirror the parent block but set no index.
                var nextSiblingUniqueId = CommonUtil.CreateUniqueId(
                    CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId, nextSibling));

                mark.ns_name = elementproperties.Get(UIA_PropertyIds.UIA_NamePropertyId, nextSiblingUniqueId,
                    nextSibling);
                mark.ns_automation_id = elementproperties.Get(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                    nextSiblingUniqueId, nextSibling);
                mark.ns_control_type = elementproperties.Get(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId,
                    nextSiblingUniqueId, nextSibling);
                mark.ns_type = elementproperties.Get(UIA_PropertyIds.UIA_ControlTypePropertyId, nextSiblingUniqueId,
                    nextSibling);
            }

            if (previousSibling != null)
            {
                var previousSiblingUniqueId = CommonUtil.CreateUniqueId(
                    CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId, previousSibling));

                mark.ps_name = elementproperties.Get(UIA_PropertyIds.UIA_NamePropertyId, previousSiblingUniqueId,
                    previousSibling);
                mark.ps_automation_id = elementproperties.Get(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                    previousSiblingUniqueId, previousSibling);
                mark.ps_control_type = elementproperties.Get(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId,
                    previousSiblingUniqueId, previousSibling);
                mark.ps_type = elementproperties.Get(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    previousSiblingUniqueId, previousSibling);
            }

            try
            {
                // Screen coordinates are divided by windowScaleFactor so they match the scaled
                // window rectangle in the response. For example, with a factor of 1.5, left 300
                // becomes 200. Each division is cut toward zero by the int cast.
                mark.rect_top = (int)(uiElement.CurrentBoundingRectangle.top / windowScaleFactor);
                mark.rect_right = (int)(uiElement.CurrentBoundingRectangle.right / windowScaleFactor);
                mark.rect_bottom = (int)(uiElement.CurrentBoundingRectangle.bottom / windowScaleFactor);
                mark.rect_left = (int)(uiElement.CurrentBoundingRectangle.left / windowScaleFactor);
            }
            catch (COMException)
            {
                // Unable to obtain bounding rectangle
            }


            // When the rectangle read fails, the mark keeps 0 in all four rect fields, and
            // GenerateElementInformation reads that as a stale element.
            return mark;
        }

        /// <summary>
        ///     return window's process id
        /// </summary>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        protected int GetWindowProcessID(IntPtr hwnd)
        {
            // A start value of 1 lets callers tell an unresolved process apart from a real one.
            int pid = 1;
            // GetWindowThreadProcessId writes the id of the process that owns the window's thread.
            // Its own return value, the thread id, is discarded.
            CalbeFen.Win32.NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
            return pid;
        }

        /// <summary>
        /// Prepares a window for searching and returns the shared automation root. The scale factor
        /// comes from the monitor of mainWindowHandle, while the process check uses hWnd, so both
        /// handles matter when they differ.
        /// </summary>
        private IUIAutomationElement GetAutomationRootElementFromHandle(IntPtr hWnd, IntPtr mainWindowHandle,
            out bool isWindowAccessibilityEnabled)
        {
            // Every first-generation entry point comes through here, so marks are scaled as in FinderV3.
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1 : CommonUtil.GetMonitorScaleFactor(mainWindowHandle);
            int pid = GetWindowProcessID(hWnd);
            // The pid starts at 1 in GetWindowProcessID. If it is still 1, the window's process
            // was not resolved, and accessibility is reported as off.
            if (pid == 1)
            {
                isWindowAccessibilityEnabled = false;
            }
            else
            {
                Log.Log.DebugFormat("processName is {0}", Process.GetProcessNameByProcessId(pid));
                Log.Log.Debug("enabling accessibility");
                // Accessibility is enabled for hWnd and its process on every root lookup that
                // passes the pid check, with the second flag false. The tester-server lookups
                // below pass true instead.
                AccesibilityUtil.EnableAccessibility(hWnd, false,  pid,
                    false);
                Log.Log.Debug("accessibility enabled");
                isWindowAccessibilityEnabled = true;
            }

            // The root element returned is the shared automation root, not one tied to hWnd. The
            // handle only decides whether accessibility is enabled.
            return AutomationUtil.GetAutomationRootElement();
        }

        /// <summary>
        /// Static helper that returns the direct children of e that have one control type, in
        /// ControlViewWalker order. For example, children Button, Custom, Custom with the custom
        /// type id give both Custom elements. No child of that type gives an empty list, not null.
        /// </summary>
        public static List<IUIAutomationElement> GetChildrenBy(IUIAutomationElement e, int controlTypeId,
            bool lookupFirstElement, IUIAutomation automation)
        {
            var children = new List<IUIAutomationElement>();
            var tree = automation.ControlViewWalker;
            // Only direct children are visited, in walker order. With lookupFirstElement set, the
            // first child of the matching type ends the walk.
            var currentChild = tree.GetFirstChildElement(e);
            while (currentChild != null)
            {
                Log.Log.DebugFormat("found child: {0}", currentChild.CurrentControlType);
                if (currentChild.CurrentControlType == controlTypeId)
                {
                    children.Add(currentChild);
                    if (lookupFirstElement)
                        return children;
                }

                currentChild = tree.GetNextSiblingElement(currentChild);
            }

            return children;
        }

        /// <summary>
        /// Public wrapper that builds the base response, adds window details for hWnd and the
        /// request's finder_request_id, and serializes the result with the Newtonsoft default
        /// settings. Every successful single-request path in this class returns through here.
        /// </summary>
        public string CreateResponse(IntPtr hWnd, IntPtr mainWindowHandle, Request request, List<MarksV1> marks)
        {
            var response = CreateResponse(hWnd, marks, request.step, request.flow_id, CancellationToken.None);
            response.window_details = CommonUtil.GetWindowDetails(hWnd);

            response.finder_request_id = request.finder_request_id;
            Log.Log.Debug("response created");
            Log.Log.Debug("window handle assigned");
            string serialized = JsonConvert.SerializeObject(response);
            // The whole JSON, marks included, is written at debug level, so large result sets
            // produce large log lines.
            Log.Log.DebugFormat("serialized:{0}", serialized);
            return serialized;
        }

        #endregion Find listners

        #region Tester-Server

        /// <summary>
        /// Finds an element anywhere under the automation root by its exact runtime id, after
        /// enabling accessibility for the process of hWnd. runTimeID must be an int array. Any
        /// other object fails the cast, and that failure, like every other error here, is logged
        /// and returns null.
        /// </summary>
        public IUIElement GetItemByRunTimeId(IntPtr hWnd, Object runTimeID)
        {
            try
            {
                int pid = GetWindowProcessID(hWnd);
                AccesibilityUtil.EnableAccessibility(hWnd, true, pid, false);
                int[] runTimeIDs = (int[])runTimeID;

                IUIElement item = null;


                var conditionWindow = AutomationUtil.GetAutomation().CreatePropertyCondition(
                    UIA_PropertyIds.UIA_RuntimeIdPropertyId,
                    runTimeIDs);

                var result = AutomationUtil.GetAutomationRootElement().FindFirst(TreeScope.TreeScope_Descendants,
                    conditionWindow);

                if (result != null)
                {
                    item = new UIAutomationElement(result);
                    Log.Log.Debug("found element and name is " + item.GetCurrentName());
                }
                else
                {
                    Log.Log.WarnFormat("Could not find Element by {0} Runtime ID", runTimeIDs);
                }

                return item;
            }
            catch (Exception ex)
            {
                Log.Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Finds the first descendant whose bounding rectangle property equals the given rect. For
        /// example, left 10, top 20, right 110 and bottom 70 become {10, 20, 100, 50}. There is no
        /// try/catch, so automation errors reach the caller, and a miss returns null.
        /// </summary>
        public IUIElement GetItemByBoundingRect(IntPtr hWnd, tagRECT boundingRect)
        {
            int pid = GetWindowProcessID(hWnd);
            AccesibilityUtil.EnableAccessibility(hWnd, true, pid, false);
            IUIElement item = null;

            // The property holds left, top, width and height as doubles.
            var conditionWindow = AutomationUtil.GetAutomation().CreatePropertyCondition(
                UIA_PropertyIds.UIA_BoundingRectanglePropertyId,
                new double[] { boundingRect.left, boundingRect.top, boundingRect.right - boundingRect.left, boundingRect.bottom - boundingRect.top });
            var result = AutomationUtil.GetAutomationRootElement().FindFirst(TreeScope.TreeScope_Descendants,
                conditionWindow);

            if (result != null)
            {
                item = new UIAutomationElement(result);
                Log.Log.Debug("found element and name is " + item.GetCurrentName());
            }
            else
            {
                Log.Log.WarnFormat("Could not find Element by {0} boundingRect ", boundingRect);
            }

            return item;
        }

        /// <summary>
        /// Searches all descendants of one control type and returns the first, wrapped, whose four
        /// edges equal boundingRect exactly. No match gives null. Unlike GetItemByBoundingRect, the
        /// edges are compared directly with no width or height conversion, and there is no
        /// exception handling.
        /// </summary>
        public IUIElement GetItemByBoundingRectAndCtrlType(IntPtr hWnd, tagRECT boundingRect, int controlType)
        {
            int pid = GetWindowProcessID(hWnd);
            AccesibilityUtil.EnableAccessibility(hWnd, true, pid, false);
            IUIElement item = null;

            var conditionWindow = AutomationUtil.GetAutomation().CreatePropertyCondition(
                UIA_PropertyIds.UIA_ControlTypePropertyId,
                controlType);

            IUIAutomationElementArray found =
                AutomationUtil.GetAutomationRootElement()
                    .FindAll(TreeScope.TreeScope_Descendants, conditionWindow);

            Log.Log.InfoFormat("ControlTypeId lookup found {0} elements", found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                var element = found.GetElement(i);
                var rect = element.CurrentBoundingRectangle;
                if (rect.left == boundingRect.left &&
                    rect.top == boundingRect.top &&
                    rect.right == boundingRect.right &&
                    rect.bottom == boundingRect.bottom)
                {
                    item = new UIAutomationElement(element);
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the first descendant that has both the given automation id and the given control
        /// type, after enabling accessibility. A miss or any error returns null.
        /// </summary>
        public IUIElement GetItemByAID(IntPtr hWnd, string automationId, int controlType)
        {
            try
            {
                int pid = GetWindowProcessID(hWnd);
                AccesibilityUtil.EnableAccessibility(hWnd, true, pid, false);
                IUIElement item = null;

                IUIAutomationCondition[] conditionArray = new IUIAutomationCondition[2];
                conditionArray[0] =
                    AutomationUtil.GetAutomation().CreatePropertyCondition(
                        UIA_PropertyIds.UIA_AutomationIdPropertyId,
                        automationId);
                conditionArray[1] =
                    AutomationUtil.GetAutomation().CreatePropertyCondition(
                        UIA_PropertyIds.UIA_ControlTypePropertyId,
                        controlType);

                var automationIdCondition =
                    AutomationUtil.GetAutomation().CreateAndConditionFromArray(conditionArray);
                var result =
                    AutomationUtil.GetAutomationRootElement().FindFirst(TreeScope.TreeScope_Descendants,
                        automationIdCondition);

                if (result != null)
                {
                    item = new UIAutomationElement(result);
                    Log.Log.Debug("found element and name is " + item.GetCurrentName());
                }
                else
                {
                    Log.Log.WarnFormat("Could not find Element by {0} automation id ", automationId);
                }

                return item;
            }
            catch (Exception ex)
            {
                Log.Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same flow as GetItemByAID, but keyed by name and control type. A default property
        /// condition makes the name match exact and case-sensitive.
        /// </summary>
        public IUIElement GetItemByName(IntPtr hWnd, string name, int controlType,Picker_element_detail message)
        {
            try
            {
                int pid = GetWindowProcessID(hWnd);
                AccesibilityUtil.EnableAccessibility(hWnd, true, pid, false);
                IUIElement item = null;

                IUIAutomationCondition[] conditionArray = new IUIAutomationCondition[2];
                conditionArray[0] =
                    AutomationUtil.GetAutomation().CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, name);
                conditionArray[1] =
                    AutomationUtil.GetAutomation().CreatePropertyCondition(
                        UIA_PropertyIds.UIA_ControlTypePropertyId,
                        controlType);

                var nameCondition =
                    AutomationUtil.GetAutomation().CreateAndConditionFromArray(conditionArray);
                var result =
                    AutomationUtil.GetAutomationRootElement().FindFirst(TreeScope.TreeScope_Descendants,
                        nameCondition);

                if (result != null)
                {
                    item = new UIAutomationElement(result);
                    Log.Log.Debug("found element and name is " + item.GetCurrentName());
                }
                else
                {
                    Log.Log.WarnFormat("Could not find Element by {0} Name ", name);
                }


                return item;
            }
            catch (Exception ex)
            {
                Log.Log.Error(ex.ToString());
                return null;
            }
 
        }

        /// <summary>
        /// Rebuilds a response for an element held from an earlier find instead of searching again.
        /// As an explicit interface member it can be called only through IFinder. It returns a 500
        /// JSON when accessibility is off and null when the element's rectangle reads as all zero.
        /// Otherwise it returns a 200 JSON with one mark.
        /// </summary>
        string IFinder.GenerateElementInformation(IntPtr hWnd, IntPtr mainWindowHandle, IUIElement element)
        {
            bool isWindowAccessibilityEnabled;
            var automationRootElement =
                GetAutomationRootElementFromHandle(hWnd, mainWindowHandle, out isWindowAccessibilityEnabled);
            // This relies on this.request having been set by an earlier GetElements call.
            if (!isWindowAccessibilityEnabled)
                return CommonUtil.DummyResponse(500, request.step, request.flow_id,
                  TaldabexConstants.INTERNAL_ERROR, "Application accessibility is not enabled");

            string response = null;
            List<MarksV1> marks = new List<MarksV1>();
            Log.Log.Debug("Taking from previous found element. step : " + request.step);
            // The walker comes from AutomationUtil.GetWalker rather than ControlViewWalker, so the
            // parent, sibling and index values follow that walker's view of the tree.
            var treeWalker = AutomationUtil.GetWalker();
            // addElementToCache is false, so the lookup cache is neither reset nor extended.
            var mark = GenerateMarks(treeWalker, (IUIAutomationElement)element.getElement(), false, 0,
                AutomationUtil.GetAutomation(), false, CancellationToken.None);
            // An all-zero rectangle means the stored element is stale. Null is returned so the
            // caller searches again.
            if(mark.rect_bottom == 0 && mark.rect_left == 0 && mark.rect_right == 0 && mark.rect_top == 0) 
            {
                Log.Log.Info("The Stored element has no bounding rectangle, need to re-find it");
            }
            else
            {
                // A lookup id of -1 marks a mark built from an element that was already held, not
                // one added to the cache.
                mark.lookup_id = -1;
                marks.Add(mark);
                 // this.request supplies the step, flow id and finder_request_id, so the response
                 // is labelled with the last request given to GetElements.
                 response = CreateResponse(hWnd, mainWindowHandle, this.request, marks);
            }
            
            return response;
        }

        #endregion Tester-Server

        #region MultiFind

        /// <summary>
        /// Multi-find entry that answers each request from the prebuilt element tree cache instead
        /// of searching the live tree. The root lookup is needed for its side effects, setting
        /// windowScaleFactor and enabling accessibility. Responses are written into each
        /// MultiFindRequest and nothing is returned, so a disabled window leaves every response as
        /// it was.
        /// </summary>
        public void GetElements(List<MultiFindRequest> mfr, Dictionary<object, MarksV1> marksCache, IntPtr hWnd,
            IntPtr mainWindowHandle, CancellationToken token)
        {
            try
            {
                var automationRootElement =
                    GetAutomationRootElementFromHandle(hWnd, mainWindowHandle, out var isWindowAccessibilityEnabled);
                int tokenhashcode = token.GetHashCode();

                if (!isWindowAccessibilityEnabled)
                {
                    Log.Log.Debug(
                        "Accessibility is not enabled,sending dummy response for all MultiFindRequests");
                    return;
                }
                

                // FindElementsByType rethrows cancellation, and the catch below logs it as an
                // error. Requests handled before the cancel keep their responses, and the rest
                // stay unanswered.
                FindElementsByType(mfr,marksCache,mainWindowHandle,token);
            }
            catch (Exception ex)
            {
                Log.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Multi-find entry for CSS-style selectors. It first answers requests for the custom
        /// control type under a root of that same type by walking direct children. It then runs
        /// every request through ExecuteAllCss, whose direct and chained selector steps read the
        /// element tree cache. Exceptions, including cancellation, are logged and end the batch.
        /// </summary>
        public void GetElementsByCondition(List<MultiFindRequest> mfr, Dictionary<object, MarksV1> marksCache,
            IntPtr hWnd, IntPtr mainWindowHandle, CancellationToken token)
        {
            try
            {
                var automation = AutomationUtil.GetAutomation();
                var automationRootElement =
                    GetAutomationRootElementFromHandle(hWnd, mainWindowHandle, out var isWindowAccessibilityEnabled);
                int tokenhashcode = token.GetHashCode();

                List<MarksV1> marks = new List<MarksV1>();
                var treeWalker = automation.ControlViewWalker;
                // source is the shared automation root for the whole batch, so the custom-child
                // rule depends on the root's own control type, not on any cached lookup element.
                var source = automationRootElement;

                if (!isWindowAccessibilityEnabled)
                {
                    Log.Log.Debug(
                        "Accessibility is not enabled,sending dummy response for all MultiFindRequests");
                    return;
                }
                string response = string.Empty;
                // Each item is a MultiFindRequest whose request field holds the selector, which is
                // why the fields are read as request.request.
                foreach (var request in mfr)
                {
                    response = string.Empty;
                    marks = new List<MarksV1>();
                    // The custom-child rule applies only while the root itself has control type
                    // 50025. Each request starts with no marks and no response of its own.
                    if (source.CurrentControlType == FinderConstants.CustomControlType && request.request.control_type_id == FinderConstants.CustomControlType &&
                        request.request.lookup_scope == (int)TreeScope.TreeScope_Children)
                    {
                        Log.Log.Debug("need to look up child custom control type from parent custom control type");
                        var customChildren = GetChildrenBy(source, FinderConstants.CustomControlType, request.request.lookup_first_element, automation);
                        Log.Log.DebugFormat("custom children: {0}", customChildren.Count);
                        foreach (var child in customChildren)
                        {
                            // CSS mode skips parent and sibling lookups, so these marks carry
                            // index "-1", no p_index and no neighbour fields.
                            var mark = GenerateMarks(true,treeWalker, child,automation,token);
                            marks.Add(mark);
                        }

                        Log.Log.Debug("marks created");
                        // These marks are not added to marksCache, so another step that finds the
                        // same child builds its own marks.
                        response = CreateResponse(mainWindowHandle, request, marks,marksCache,token);
                    }

                    if (response != string.Empty)
                    {
                        // CreateResponse returns JSON even for an empty marks list, so a response
                        // is written exactly when the custom-child branch ran for this request.
                        request.response = response;
                    }
                }

                // Every step then runs through the CSS pipeline over the whole tree, including
                // steps that already have a response here.
                ExecuteAllCss(mfr, marksCache,true,mainWindowHandle, source,TreeScope.TreeScope_Descendants, token);

            }
            catch (Exception ex)
            {
                Log.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Runs the CSS pipeline over a batch, then retries, round by round, the steps that have
        /// OR-based alternatives and still no response. Cancellation is checked before the mapping,
        /// before the first pass and at the start of each round.
        /// </summary>
        protected void ExecuteAllCss(List<MultiFindRequest> multiFind,Dictionary<object,MarksV1> marksCache,bool isCSSRequest, 
            IntPtr mainWindowHandle, IUIAutomationElement element, TreeScope treeScope, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            // The OR mapping is built before the first pass, while every request still has its
            // original selector. The later GetNotFoundRequests calls use it to pick the next
            // alternative for steps still without a response.
            var mfrOrBasedCssMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFind);
            token.ThrowIfCancellationRequested();
            FindUsingCssAndProcessElements(multiFind, marksCache, isCSSRequest, mainWindowHandle,
                element, treeScope, token);
            int index = 0;
            var notFoundCss = MultiFinderRouter.Instance.GetNotFoundRequests(multiFind, index, mfrOrBasedCssMapping);
            // Each round tries the next OR alternative, with index 0, 1, 2 and so on, for the
            // steps still unanswered. The loop ends when GetNotFoundRequests returns an empty
            // list.
            while (notFoundCss.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Log.Log.DebugFormat($"Found {notFoundCss.Count} steps with no response and OR based CSS selectors");
                FindUsingCssAndProcessElements(notFoundCss, marksCache, isCSSRequest, mainWindowHandle,
                    element, treeScope, token);
                index += 1;
                notFoundCss = MultiFinderRouter.Instance.GetNotFoundRequests(notFoundCss, index, mfrOrBasedCssMapping);
            }
            
        }

        /// <summary>
        /// Turns a request's candidates into marks and a JSON response stored on the request.
        /// Candidates keep their given order, so an nth-child filter applied earlier decides which
        /// single element is reported.
        /// </summary>
        private void GenerateResponse(MultiFindRequest mfr, List<AutomationElementTree> elementCollection,
            Dictionary<object, MarksV1> marksCache, IntPtr mainWindowHandle, CancellationToken token = default)
        {
            // Null or empty candidates leave mfr.response null, which lets later lookup keys or OR
            // alternatives try.
            if (elementCollection != null && elementCollection.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Log.Log.DebugFormat("Generating response for step:{0} flow-id:{1} with {2} possibles",
                    mfr.request.step, mfr.request.flow_id, elementCollection.Count);

                var marks = WalkThroughCollection(elementCollection, mfr, marksCache, mainWindowHandle, token);

                mfr.response = CreateResponse(mainWindowHandle, mfr, marks, marksCache, token);
            }
        }

        /// <summary>
        /// Direct selectors run first because that pass also collects the chained ones into
        /// hierarchicalCssSteps, which the second call then resolves.
        /// </summary>
        private void FindUsingCssAndProcessElements(List<MultiFindRequest> multiFind, Dictionary<object,MarksV1> marksCache,bool isCSSRequest, 
            IntPtr mainWindowHandle, IUIAutomationElement element, TreeScope treeScope, CancellationToken token = default)
        {
            List<MultiFindRequest> hierarchicalCssSteps = new List<MultiFindRequest>();
            FindDirectCssSelectorSteps(multiFind,mainWindowHandle,marksCache,hierarchicalCssSteps, token);
            FindHierarchicalCssSelectorSteps(hierarchicalCssSteps, marksCache, mainWindowHandle, token);
        }

        public void ModifyPointBasedOnScale(IntPtr hWnd, ref Point point)
        {
        }

        #endregion MultiFind

        #region MultifindV2

        /// <summary>
        /// Builds marks for tree-cache candidates. Each candidate's mark comes from GenerateMarks
        /// on its cached node. When the request has a transaction id, the list of raw automation
        /// elements is handed to the multi-find lookup cache.
        /// </summary>
        protected List<MarksV1> WalkThroughCollection(List<AutomationElementTree> elementCollection, MultiFindRequest mfr,
            Dictionary<object, MarksV1> marksCache, IntPtr hWnd, CancellationToken token)
        {
            var marks = new List<MarksV1>();
            var foundElements = new List<object>();
            foreach (var element in elementCollection)
            {
                token.ThrowIfCancellationRequested();
                MarksV1 mark = new MarksV1();
                // marksCache is shared by every request in the batch. An element found by several
                // steps gets its marks built once, and later steps reuse the same MarksV1
                // instance.
                if (!marksCache.ContainsKey(element.automationElement))
                {
                    marksCache.Add(element.automationElement, null);
                }

                // A null entry means the element is known but its marks are not built yet. The
                // entry is inserted above so this lookup cannot throw.
                MarksV1 cacheMark = marksCache[element.automationElement];
                if (cacheMark == null)
                {
                    mark = GenerateMarks(element, mfr);
                    marksCache[element] = mark;
                }
                else
                {
                    mark = cacheMark;
                }

                // foundElements holds the raw automation elements, not the tree nodes, because
                // that is what the multi-find lookup cache receives.
                foundElements.Add(element.automationElement);
                marks.Add(mark);
            }

            // Only requests with a transaction id register the found elements in the multi-find
            // lookup cache. Elements for other requests cannot be looked up again later.
            if (mfr.transaction_id != null && mfr.transaction_id != string.Empty)
            {
                ElementLookUpCacheForMultiFind.Instance.AddElement(foundElements, mfr);
            }

            return marks;
        }

        /// <summary>
        /// Serializes the multi-find response compactly with Formatting.None. With a transaction
        /// id, the response also carries that id as finder_request_id.
        /// </summary>
        protected string CreateResponse(IntPtr hWnd, MultiFindRequest request, List<MarksV1> marks
            , Dictionary<object,MarksV1> marksCache, CancellationToken token)
        {
            var response = GetValuesForResponse(hWnd,marks,request,marksCache,token);
            // With a transaction id, the request's own process id and handle replace the ones
            // GetValuesForResponse filled in from hWnd.
            if (request.transaction_id != null && request.transaction_id != string.Empty)
            {
                response.finder_request_id = request.transaction_id;
                response.processId = request.process_id;
                response.wnd_handle = request.wnd_handle;
            }

            string serialized = JsonConvert.SerializeObject(response,Formatting.None);
            Log.Log.DebugFormat("serialized:{0}", serialized);
            return serialized;
        }

        /// <summary>
        /// Multi-find counterpart of the protected CreateResponse, with the same window size
        /// lookup, scaling and minimized rule, but the step and flow id come from mfr.request. Once
        /// a chained selector has been walked, that request is its last link.
        /// </summary>
        protected CalbeFen.Contract.ResponseV1 GetValuesForResponse(IntPtr hWnd, List<MarksV1> marks, MultiFindRequest mfr
            , Dictionary<object, MarksV1> marksCache, CancellationToken token)
        {
            int targetWindowType;

            CalbeFen.Win32.NativeMethods.RECT windowRect;
            int left, right;
            targetWindowType = CommonUtil.GetTargetWindowSize(hWnd, out windowRect, out left,
                out right);

            CommonUtil.ScaleWindowRect(ref windowRect, windowScaleFactor);

            var response = new CalbeFen.Contract.ResponseV1
            {
                step = mfr.request.step,
                status = 200,
                flow_id = mfr.request.flow_id,
                marksHierarchy = marks
            };

            if (targetWindowType == WndTrigger.SW_SHOWMINIMIZED)
            {
                response.marksHierarchy = new List<MarksV1>();
            }

            token.ThrowIfCancellationRequested();
            response.wnd_handle = hWnd.ToString();
            response.RootBottom = windowRect.Bottom;
            response.RootLeft = windowRect.Left;
            response.RootRight = windowRect.Right;
            response.RootTop = windowRect.Top;
            return response;
        }

        /// <summary>
        /// Builds a live mark with or without tree context. Outside CSS mode it walks to the parent
        /// and siblings without cache requests, unlike the walker-based GenerateMarks, and it never
        /// touches a lookup cache.
        /// </summary>
        public MarksV1 GenerateMarks(bool isCssRequest, IUIAutomationTreeWalker walker, IUIAutomationElement element,
            IUIAutomation automation, CancellationToken token)
        {
            // In CSS mode no tree walking is done, which avoids three walker calls and two index
            // scans per element.
            var parent = isCssRequest ? null : walker.GetParentElement(element);
            var nextSibling = isCssRequest ? null : walker.GetNextSiblingElement(element);
            var previousSibling = isCssRequest ? null : walker.GetPreviousSiblingElement(element);
            // In CSS mode index is -1, which the property-reading overload writes as "-1". p_index
            // stays unset because the parent is null.
            var index = isCssRequest ? -1 : element.GetElementIndexRelativeToSiblingsOnLeft(walker);
            var parentIndex = isCssRequest ? -1 : parent.GetElementIndexRelativeToSiblingsOnLeft(walker);
            var mark = GenerateMarks(element, parent, nextSibling, previousSibling, index, parentIndex, false);
            Log.Log.DebugFormat("Generating marks with token: {0}", token.GetHashCode());
            token.ThrowIfCancellationRequested();
            return mark;
        }

        /// <summary>
        /// Answers each request from the element tree cache, one exact property at a time. A
        /// request that already holds a response is passed over for every key. Errors other than
        /// cancellation turn only the failing request into a 500.
        /// </summary>
        protected void FindElementsByType(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache,
            IntPtr mainWindowHandle, CancellationToken token)
        {
            // The same tree cache object serves every request in the batch.
            var cache = (AutomationElementTreeCache)ElementTreeCache.GetElementTreeCache();
            foreach (var mfr in multiFindRequest)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // The cached tree is searched by automation id, name, class name, help text
                    // and then control type. Each step stops at the first key that produces a
                    // response, because GenerateResponse sets one only for a non-empty match.
                    if (mfr.response == null && !String.IsNullOrWhiteSpace(mfr.request.automation_id))
                    {
                        Log.Log.DebugFormat("Finding using automation id : {0} for {1}:{2} for token {3}",
                            mfr.request.automation_id, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        var automationIdElements = cache.GetElementsFromDictionary(
                            AutomationElementTreeCache.automationIdProperty, mfr.request.automation_id);
                        Log.Log.DebugFormat("Number of elements found using automation-id:{0} are {1} for token {2}",
                            mfr.request.automation_id, automationIdElements.Count, token.GetHashCode());
                        GenerateResponse(mfr, automationIdElements, marksCache, mainWindowHandle, token);
                    }

                    if (mfr.response == null && !String.IsNullOrWhiteSpace(mfr.request.name))
                    {
                        Log.Log.DebugFormat("Finding using name : {0} for {1}:{2} for token {3}",
                            mfr.request.name, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        var nameElements = cache.GetElementsFromDictionary(
                            AutomationElementTreeCache.nameProperty, mfr.request.name);
                        Log.Log.DebugFormat("Number of elements found using name:{0} are {1} for token {2}",
                            mfr.request.name, nameElements.Count, token.GetHashCode());
                        GenerateResponse(mfr, nameElements, marksCache, mainWindowHandle, token);
                    }

                    if (mfr.response == null && !String.IsNullOrWhiteSpace(mfr.request.class_name))
                    {
                        Log.Log.DebugFormat("Finding using classname : {0} for {1}:{2} for token {3}",
                            mfr.request.class_name, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        var classNameElements = cache.GetElementsFromDictionary(
                            AutomationElementTreeCache.classNameProperty, mfr.request.class_name);
                        Log.Log.DebugFormat("Number of elements found using classname:{0} are {1} for token {2}",
                            mfr.request.class_name, classNameElements.Count, token.GetHashCode());
                        GenerateResponse(mfr, classNameElements, marksCache, mainWindowHandle, token);
                    }

                    if (mfr.response == null && !String.IsNullOrWhiteSpace(mfr.request.help_text))
                    {
                        Log.Log.DebugFormat("Finding using helptext : {0} for {1}:{2} for token {3}",
                            mfr.request.help_text, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        var helpTextElements = cache.GetElementsFromDictionary(
                            AutomationElementTreeCache.helpTextProperty, mfr.request.help_text);
                        Log.Log.DebugFormat("Number of elements found using helptext:{0} are {1} for token {2}",
                            mfr.request.help_text, helpTextElements.Count, token.GetHashCode());
                        GenerateResponse(mfr, helpTextElements, marksCache, mainWindowHandle, token);
                    }

                    // control_type_id must be positive. It is turned into its decimal string
                    // because the control-type dictionary is read with a string key.
                    if (mfr.response == null && mfr.request.control_type_id > 0)
                    {
                        Log.Log.DebugFormat("Finding using controltype : {0} for {1}:{2} for token {3}",
                            mfr.request.control_type_id, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        var controlTypeElements = cache.GetElementsFromDictionary(
                            AutomationElementTreeCache.controlTypeProperty, mfr.request.control_type_id.ToString());
                        Log.Log.DebugFormat("Number of elements found using control-type:{0} are {1} for token {2}",
                            mfr.request.control_type_id, controlTypeElements.Count, token.GetHashCode());
                        GenerateResponse(mfr, controlTypeElements, marksCache, mainWindowHandle, token);
                    }
                }
                catch (OperationCanceledException e)
                {
                    Log.Log.Debug(e);
                    // A fresh exception is thrown so cancellation stops the whole batch instead of
                    // being caught below as one step's 500.
                    throw new OperationCanceledException();
                }
                catch (Exception ex)
                {
                    Log.Log.Warn(ex);
                    // Any other failure is kept to this step: it gets a 500 and the loop continues
                    // with the next request.
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id,
                        INTERNAL_ERROR);
                }
            }
        }

        /// <summary>
        /// Splits the batch. Steps with a single selector are filtered and answered now, and
        /// chained ones are appended to hierarchicalCssSteps for FindHierarchicalCssSelectorSteps.
        /// </summary>
        protected void FindDirectCssSelectorSteps(List<MultiFindRequest> multiFindRequests, IntPtr mainWindowHandle,
            Dictionary<object, MarksV1> marksCache, List<MultiFindRequest> hierarchicalCssSteps, CancellationToken token)
        {
            foreach (var mfr in multiFindRequests)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Steps without a next selector are resolved at once. Chained ones are
                    // collected and handled after all direct steps.
                    if (mfr.request.next_desktop_selector == null)
                    {
                        Log.Log.DebugFormat("Finding using direct css selector for {0}:{1} for token {2}",
                            mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                        // Candidates come from the attribute intersection narrowed to the control
                        // type, so a direct step with no attributes gets an empty list here.
                        var possibles = FindAndFilterBasedOnWildCardIfRequired(mfr, token);
                        var nthChildPossibles = NthChildFiltering(mfr, possibles, token);
                        GenerateResponse(mfr, nthChildPossibles, marksCache, mainWindowHandle, token);
                    }
                    else
                    {
                        hierarchicalCssSteps.Add(mfr);
                    }
                }
                catch (OperationCanceledException e)
                {
                    Log.Log.Debug(e);
                    throw new OperationCanceledException();
                }
                catch (Exception ex)
                {
                    Log.Log.Warn(ex);
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id,
                        INTERNAL_ERROR);
                }
            }
        }

        /// <summary>
        /// Resolves chained selectors link by link against the tree cache. Each link's surviving
        /// candidates are carried forward as the possible ancestors for the next link, and the
        /// step's response is built only from the last link's candidates.
        /// </summary>
        private void FindHierarchicalCssSelectorSteps(List<MultiFindRequest> multiFindRequests,
            Dictionary<object, MarksV1> marksCache, IntPtr mainWindowHandle, CancellationToken token)
        {
            // Nothing to do when no step had a chained selector.
            if (multiFindRequests.Count == 0)
            {
                return;
            }

            foreach (var mfr in multiFindRequests)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    List<AutomationElementTree> previousPossibles = null;
                    List<AutomationElementTree> currentPossibles = null;
                    Log.Log.DebugFormat("Finding using hierarchical css selector for {0}:{1} token {2}",
                        mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                    // Each pass handles one link of a chained selector and then replaces
                    // mfr.request with the next link. After the loop, mfr.request points at the
                    // last link, and the final block below runs against that link. The request
                    // object is changed in place, so callers see the last link afterwards.
                    while (mfr.request.next_desktop_selector != null)
                    {
                        if (mfr.request.attributes == null || mfr.request.attributes.Count == 0)
                        {
                            currentPossibles = ElementTreeCache.GetElementTreeCache().GetElementsFromDictionary(
                                AutomationElementTreeCache.controlTypeProperty, mfr.request.control_type_id.ToString());
                        }
                        else
                        {
                            currentPossibles = FindAndFilterBasedOnWildCardIfRequired(mfr, token);
                        }

                        currentPossibles = FilterHierarchicalCSS(previousPossibles, currentPossibles,
                            (TreeScope)mfr.request.lookup_scope);
                        // Each link's nth-child index is applied after the ancestor filter, so
                        // child_index 2 picks the second candidate that sits under the previous
                        // link.
                        currentPossibles = NthChildFiltering(mfr, currentPossibles, token);
                        // Advancing here before the next pass is what makes the loop end. The
                        // candidates just computed become the ancestors the next link is checked
                        // against.
                        mfr.request = mfr.request.next_desktop_selector;
                        previousPossibles = currentPossibles;
                    }

                    List<AutomationElementTree> finalPossibles = null;
                    // With no attributes, the candidates are every cached element of the requested
                    // control type. Otherwise they are the attribute matches, which
                    // FindAndFilterBasedOnWildCardIfRequired also narrows to that control type.
                    if (mfr.request.attributes == null || mfr.request.attributes.Count == 0)
                    {
                        finalPossibles = ElementTreeCache.GetElementTreeCache().GetElementsFromDictionary(
                            AutomationElementTreeCache.controlTypeProperty, mfr.request.control_type_id.ToString());
                    }
                    else
                    {
                        finalPossibles = FindAndFilterBasedOnWildCardIfRequired(mfr, token);
                    }

                    finalPossibles = FilterHierarchicalCSS(previousPossibles, finalPossibles,
                        (TreeScope)mfr.request.lookup_scope);
                    finalPossibles = NthChildFiltering(mfr, finalPossibles, token);
                    // The step and flow id for the response are read from the last link, since
                    // mfr.request now points there.
                    GenerateResponse(mfr, finalPossibles, marksCache, mainWindowHandle, token);
                }
                catch (OperationCanceledException e)
                {
                    Log.Log.Debug(e);
                    throw new OperationCanceledException();
                }
                catch (Exception ex)
                {
                    Log.Log.Warn(ex);
                    mfr.response = CommonUtil.DummyResponse(500, mfr.request.step, mfr.request.flow_id,
                        INTERNAL_ERROR);
                }
            }
        }

        private List<AutomationElementTree> GetIntersectionElements(List<AutomationElementTree> firstCollection,
            List<AutomationElementTree> secondCollection)
        {
            var intersection = new List<AutomationElementTree>();
            // A null second collection means this is the first attribute. Its matches are returned
            // as the starting set instead of intersecting with nothing.
            if (secondCollection == null)
            {
                return firstCollection;
            }

            var comparer = new AutomationElementComparer();
            // Equality here comes from AutomationElementComparer rather than reference identity.
            // The intersection also keeps the order of firstCollection, which is the latest
            // attribute's result.
            intersection = firstCollection.Intersect(secondCollection, comparer).ToList();
            return intersection;
        }

        /// <summary>
        /// Keeps the current step's candidates that sit under any candidate from the previous step.
        /// With Children scope the direct parent must be among the previous candidates. With any
        /// other scope, any ancestor up the cached parent chain is enough. With no previous step,
        /// all candidates pass unfiltered.
        /// </summary>
        private List<AutomationElementTree> FilterHierarchicalCSS(List<AutomationElementTree> previousElement,
            List<AutomationElementTree> currentElement, TreeScope treeScope)
        {
            var filtered = new List<AutomationElementTree>();
            if (previousElement == null)
            {
                Log.Log.DebugFormat("Parent element is null");
                return currentElement;
            }

            foreach (var element in currentElement)
            {
                if (treeScope == TreeScope.TreeScope_Children)
                {
                    // List.Contains compares with the nodes' Equals, so a parent counts only if it
                    // equals one of the previous link's candidate nodes.
                    if (previousElement.Contains(element.parentElement))
                    {
                        filtered.Add(element);
                    }
                }
                else
                {
                    // Walks up the parentElement links until the root, whose parent is null. The
                    // first ancestor found among the previous candidates is enough, so the break
                    // stops the same element being added twice.
                    for (var ancestor = element.parentElement; ancestor != null; ancestor = ancestor.parentElement)
                    {
                        if (previousElement.Contains(ancestor))
                        {
                            filtered.Add(element);
                            break;
                        }
                    }
                }
            }

            Log.Log.DebugFormat("Count of possibles after parent-child filtering is {0}", filtered.Count);
            return filtered;
        }

        /// <summary>
        /// Finds the tree-cache nodes that meet all of a request's attributes and its control type.
        /// "=" attributes use the exact per-property dictionaries, other operators go through
        /// WildCardFilterSearch, and the sets are intersected attribute by attribute.
        /// </summary>
        protected List<AutomationElementTree> FindAndFilterBasedOnWildCardIfRequired(MultiFindRequest mfr,
            CancellationToken token)
        {
            var cache = (AutomationElementTreeCache)ElementTreeCache.GetElementTreeCache();
            List<AutomationElementTree> possibles = null;
            List<AutomationElementTree> found = null;
            if (mfr.request.attributes == null || mfr.request.attributes.Count == 0)
            {
                // With no attributes this returns an empty list. Callers with no attributes use
                // the control-type dictionary instead.
                return new List<AutomationElementTree>();
            }

            for (int i = 0; i < mfr.request.attributes.Count; i++)
            {
                var attribute = mfr.request.attributes[i];
                Log.Log.DebugFormat("Finding using attribute {0}:{1} for {2}:{3} for token {4}", attribute.attribute,
                    attribute.value, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
                if (attribute.type == "=")
                {
                    switch (attribute.attribute)
                    {
                        case "automation_id":
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.automationIdProperty,
                                attribute.value);
                            break;
                        case "name":
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.nameProperty,
                                attribute.value);
                            break;
                        case "class_name":
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.classNameProperty,
                                attribute.value);
                            break;
                        case "help_text":
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.helpTextProperty,
                                attribute.value);
                            break;
                        case "is_enabled":
                            // Boolean values are lower-cased before the lookup, so "True" is
                            // looked up as "true".
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.isEnabledProperty,
                                attribute.value.ToLower());
                            break;
                        case "is_offscreen":
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.isOffScreenProperty,
                                attribute.value.ToLower());
                            break;
                        case "value_pattern":
                            found = cache.GetElementsFromDictionary(AutomationElementTreeCache.valuePatternProperty,
                                attribute.value);
                            break;
                    }
                }
                else
                {
                    // Every operator other than "=" goes to WildCardFilterSearch with the whole
                    // attribute, operator included.
                    found = cache.WildCardFilterSearch(attribute);
                }

                // Builds the running intersection across attributes. On the first attribute,
                // possibles is still null, so GetIntersectionElements returns that attribute's
                // matches as they are. Each later attribute can only shrink the set. For example,
                // 12 name matches intersected with 4 class matches leaves at most 4.
                possibles = GetIntersectionElements(found, possibles);
            }

            // Applies the control type last, after every attribute has been intersected. Elements
            // whose cached type string differs from control_type_id are dropped even when all of
            // their attributes match.
            possibles = possibles.Where(element => element.type.Equals(mfr.request.control_type_id.ToString()))
                .ToList();
            Log.Log.DebugFormat(
                "Number of elements returned after attribute and control type filtering are {0} for {1}:{2}",
                possibles.Count, mfr.request.flow_id, mfr.request.step);
            return possibles;
        }

        /// <summary>
        /// Returns a new list in both cases, so a caller can change it without touching the input
        /// list.
        /// </summary>
        private List<AutomationElementTree> NthChildFiltering(MultiFindRequest mfr,
            List<AutomationElementTree> elementCollection, CancellationToken token)
        {
            var nthChildPossibles = new List<AutomationElementTree>();
            // child_index is 1-based, and zero or less means no nth-child filter. For example,
            // child_index 3 keeps only elementCollection[2]. An index past the end of the list
            // throws, and the caller turns that into a 500 response for this step.
            if (mfr.request.child_index > 0)
            {
                nthChildPossibles.Add(elementCollection[mfr.request.child_index - 1]);
            }
            else
            {
                nthChildPossibles.AddRange(elementCollection);
            }

            Log.Log.DebugFormat("Number of possibles after nth child filtering are {0} for {1}:{2} for token {3}",
                nthChildPossibles.Count, mfr.request.flow_id, mfr.request.step, token.GetHashCode());
            return nthChildPossibles;
        }
        #endregion

        #region MultifindV3

        /// <summary>
        /// Builds a mark from a tree-cache node. The text properties and the parent and sibling
        /// fields come from cached nodes, while the rectangle and runtime id are read live from the
        /// element. index and p_index are not set here.
        /// </summary>
        private CalbeFen.Contract.MarksV1 GenerateMarks(AutomationElementTree element, MultiFindRequest mfr)
        {
            AutomationElementTreeCache cache = (AutomationElementTreeCache)ElementTreeCache.GetElementTreeCache();
            var mark = new MarksV1
            {
                automation_id = element.automation_id,
                name = element.name,
                control_type_name = element.control_type,
                framework_id = element.framework_id,
                help_text = element.help_text,
                rect_top = (int)(element.automationElement.CurrentBoundingRectangle.top /
                                  windowScaleFactor),
                rect_right = (int)(element.automationElement.CurrentBoundingRectangle.right /
                                  windowScaleFactor),
                rect_bottom = (int)(element.automationElement.CurrentBoundingRectangle.bottom /
                                  windowScaleFactor),
                rect_left = (int)(element.automationElement.CurrentBoundingRectangle.left /
                                  windowScaleFactor),
                aria_role = element.aria_role,
                type = element.type,
                runtime_id = (int[])element.automationElement.GetRuntimeId(),
                class_name = element.class_name,
                is_offscreen = element.is_offscreen,
                is_enabled = element.is_enabled,
                value_pattern = element.value_pattern
            };
            // The validation-tip text is read live from the element, like the rectangle.
            if (mfr.request.isValidationTip)
            {
                mark.element_text = element.automationElement.GetCurrentPropertyValue(LEGACYIACCESSIBLEVALUEID).ToString();
                mark.isValidationTip = true;
            }
            // The node links to its parent node directly, so the parent fields need no lookup in
            // elementToTreeCache.
            if (element.parentElement != null)
            {
                mark.p_name = element.parentElement.name;
                mark.p_automation_id = element.parentElement.automation_id;
                mark.p_control_type = element.parentElement.control_type;
                mark.p_type = element.parentElement.type;
            }

            // Siblings are filled only when they are present in the tree cache. Unknown siblings
            // leave the fields empty.
            if (element.prevSiblingElement != null && cache.elementToTreeCache.ContainsKey(element.prevSiblingElement))
            {
                AutomationElementTree prevSiblingTree = cache.elementToTreeCache[element.prevSiblingElement];
                mark.ps_name = prevSiblingTree.name;
                mark.ps_automation_id = prevSiblingTree.automation_id;
                mark.ps_control_type = prevSiblingTree.control_type;
                mark.ps_type = prevSiblingTree.type;
            }

            if (element.nextSiblingElement != null && cache.elementToTreeCache.ContainsKey(element.nextSiblingElement))
            {
                AutomationElementTree nextSiblingTree = cache.elementToTreeCache[element.nextSiblingElement];
                mark.ns_name = nextSiblingTree.name;
                mark.ns_automation_id = nextSiblingTree.automation_id;
                mark.ns_control_type = nextSiblingTree.control_type;
                mark.ns_type = nextSiblingTree.type;
            }
                        
            return mark;
        }
        /// <summary>
        /// The property passes run in a fixed order: automation id, name, class name, help text,
        /// value pattern, then control type. Each pass clears and reuses the shared process and
        /// condition lists.
        /// </summary>
        protected void FindAll(List<MultiFindRequest> multiFind,Dictionary<object,MarksV1> marksCache, IntPtr mainWindowHandle, IUIAutomationElement element,
            TreeScope treeScope,bool isCssRequest, CancellationToken token = default)
        {
            // The six collection locals start null and are passed by value, so each pass sees null
            // unless it runs its own FindAll. Results move from one pass to the next only through
            // the requests' own fields.
            int tokenhashcode = token.GetHashCode();
            var automation = AutomationUtil.GetAutomation();
            IUIAutomationElementArray automationIdElementCollection = null;
            IUIAutomationElementArray nameElementCollection = null;
            IUIAutomationElementArray classNameCollection = null;
            IUIAutomationElementArray helpTextCollection = null;
            IUIAutomationElementArray valuePatternCollection = null;
            IUIAutomationElementArray controlTypeCollection = null;

            List<IUIAutomationCondition> orConditionList = new List<IUIAutomationCondition>();
            List<MultiFindRequest> process = new List<MultiFindRequest>();

            // Pass order is priority order. A request with both an automation id and a name is
            // matched by automation id whenever that finds anything, and the name pass then passes
            // it over.
            CreatePropertyConditionAndFind(AutomationElementTreeCache.automationIdProperty,
                multiFind, automation, automationIdElementCollection, treeScope, process,element,
                marksCache, orConditionList,isCssRequest,mainWindowHandle, token);

            CreatePropertyConditionAndFind(AutomationElementTreeCache.nameProperty,
                multiFind, automation, nameElementCollection, treeScope, process, element,
                marksCache, orConditionList,isCssRequest,mainWindowHandle, token);

            CreatePropertyConditionAndFind(AutomationElementTreeCache.classNameProperty,
                multiFind, automation, classNameCollection, treeScope, process, element,
                marksCache,orConditionList, isCssRequest,mainWindowHandle, token);

            CreatePropertyConditionAndFind(AutomationElementTreeCache.helpTextProperty,
                multiFind, automation, helpTextCollection, treeScope, process, element,
                marksCache,orConditionList, isCssRequest,mainWindowHandle,token);

            // The value-pattern pass takes its value from the request's value_pattern attribute
            // and runs only in CSS mode.
            CreatePropertyConditionAndFindForAdditionalAttributes(multiFind,automation,valuePatternCollection,treeScope,
                process,element,marksCache, orConditionList,isCssRequest, mainWindowHandle, token);

            // The control-type pass runs last. In CSS mode it takes the requests that no earlier
            // pass could express, such as those with only a control type or with non-"="
            // attributes.
            CreatePropertyConditionAndFindForControlTypeProperty(multiFind, automation, controlTypeCollection,
                treeScope, process, element, marksCache, orConditionList, isCssRequest,
                mainWindowHandle, token);
        }

        /// <summary>
        /// Live-tree counterpart of ExecuteAllCss for segmentation. Each round searches from
        /// element, gathers final_possibles through recursive chained searches, and only then
        /// builds the responses, so candidates from every branch of a chain are collected before a
        /// request's response is made.
        /// </summary>
        public void ExecuteAllCssForSegmentation(List<MultiFindRequest> multiFind,Dictionary<object,MarksV1> marksCache,IntPtr mainWindowHandle,
            IUIAutomationElement element, TreeScope treeScope,CancellationToken token = default)
        {

            // The OR mapping is taken before ProcessElementsForCss moves any chained request to
            // its next link.
            var mfrOrBasedCssMapping = MultiFinderRouter.Instance.GetORBasedCssRequestMapping(multiFind);
            token.ThrowIfCancellationRequested();
            FindUsingCssAndProcessElementsForSegmentation(multiFind, marksCache, mainWindowHandle,
                element, treeScope, token);
            // Responses are built after the whole search, from the final_possibles gathered across
            // the recursive calls.
            GenerateResponseForCssSegmentation(multiFind,marksCache,mainWindowHandle,token);
            int index = 0;
            var notFoundCss = MultiFinderRouter.Instance.GetNotFoundRequests(multiFind, index, mfrOrBasedCssMapping);
            while (notFoundCss.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Log.Log.DebugFormat($"Found {notFoundCss.Count} steps with no response and OR based CSS selectors");
                FindUsingCssAndProcessElementsForSegmentation(notFoundCss, marksCache, mainWindowHandle,
                    element, treeScope, token);
                GenerateResponseForCssSegmentation(notFoundCss,marksCache,mainWindowHandle,token);
                index += 1;
                notFoundCss = MultiFinderRouter.Instance.GetNotFoundRequests(notFoundCss, index, mfrOrBasedCssMapping);
            }
        }

        /// <summary>
        /// Builds a response for each request that has collected final_possibles. final_possibles
        /// must be non-null on every request, because its Count is read without a check.
        /// </summary>
        private void GenerateResponseForCssSegmentation(List<MultiFindRequest> multiFind, Dictionary<object, MarksV1> marksCache
            , IntPtr mainWindowHandle, CancellationToken token = default)
        {
            foreach (var mfr in multiFind)
            {
                // A response is built only for requests with collected final possibles, and
                // requests still without one fall through to the OR alternatives.
                if (mfr.final_possibles.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    Log.Log.DebugFormat("Generating response for step:{0} flow-id:{1} with {2} possibles",
                        mfr.request.step, mfr.request.flow_id, mfr.final_possibles.Count);

                    var marks = WalkThroughCollection(mfr.final_possibles, mfr,
                        marksCache, mainWindowHandle, token);

                    mfr.response = CreateResponse(mainWindowHandle, mfr, marks, marksCache, token);
                }
            }
        }

        /// <summary>
        /// One search level. A combined FindAll stages matches into temp_possibles.
        /// ProcessElementsForCss then filters them and either records final_possibles or queues the
        /// request under each surviving element, and each queue is searched below its element.
        /// </summary>
        private void FindUsingCssAndProcessElementsForSegmentation(List<MultiFindRequest> multiFind,
            Dictionary<object, MarksV1> marksCache, IntPtr mainWindowHandle, IUIAutomationElement element,
            TreeScope treeScope, CancellationToken token = default)
        {
            // Maps a matched element to the pending requests that must continue from it, grouped
            // by the lookup scope of their next selector link. This lets each element and scope
            // pair be searched with one combined FindAll in the recursive call below.
            Dictionary<IUIAutomationElement, Dictionary<int, List<MultiFindRequest>>> elementToPossiblesMapping = new Dictionary<IUIAutomationElement, Dictionary<int, List<MultiFindRequest>>>();
            // isCssRequest is true, so matches are only staged on the requests and no response is
            // built in this pass.
            FindAll(multiFind, marksCache, mainWindowHandle, element, treeScope, true, token);
            ProcessElementsForCss(multiFind, marksCache,
                elementToPossiblesMapping, token);
            if (elementToPossiblesMapping.Count > 0)
            {
                foreach (var tuple in elementToPossiblesMapping)
                {
                    var mapping = tuple.Value;
                    // ElementAt on a dictionary walks the entries up to position i each time. The
                    // loop visits every scope group of this element once.
                    for (int i = 0; i < mapping.Count; i++)
                    {
                        var pair = mapping.ElementAt(i);
                        token.ThrowIfCancellationRequested();
                        // Recurses with the matched element as the new search root and the next
                        // link's scope. The recursion ends when no request has a further selector
                        // link, leaving the mapping empty.
                        FindUsingCssAndProcessElementsForSegmentation(pair.Value, marksCache, mainWindowHandle, tuple.Key
                            , (TreeScope)pair.Key, token);
                    }
                }
            }
        }
        
        /// <summary>
        /// Picks from a combined FindAll result the elements that belong to one request. The result
        /// holds matches for every request in the pass, so the request's own value decides. For
        /// example, requests with automation ids "ok" and "cancel" share one search that returns
        /// both buttons, and the "ok" request keeps only the element whose automation id, or
        /// another listed property, equals "ok".
        /// </summary>
        private void ProcessElements(MultiFindRequest mfr, Dictionary<object, MarksV1> marksCache,
            List<MultiFindRequest> process, IUIAutomationElementArray elementCollection, string property
            ,bool isCssRequest, IntPtr mainWindowHandle, CancellationToken token)
        {
            var source = new List<IUIAutomationElement>();
            for (int counter = 0; counter < elementCollection.Length; counter++)
            {

                // The element is kept when the value equals any of its properties, checked in this
                // order. A value shared by, for example, a name and a class name on different
                // elements keeps both. Boolean properties are compared in lower case.
                if (property == elementCollection.GetElement(counter).CurrentAutomationId)
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == elementCollection.GetElement(counter).CurrentName)
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == elementCollection.GetElement(counter).CurrentClassName)
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == elementCollection.GetElement(counter).CurrentHelpText)
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == elementCollection.GetElement(counter).CurrentControlType.ToString())
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == elementCollection.GetElement(counter).CurrentIsEnabled.ToString().ToLower())
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == elementCollection.GetElement(counter).CurrentIsOffscreen.ToString().ToLower())
                {
                    source.Add(elementCollection.GetElement(counter));
                }
                else if (property == (CommonUtil.GetPatternValue(elementCollection.GetElement(counter),
                             UIA_PropertyIds.UIA_ValueValuePropertyId)).ToLower())
                {
                    source.Add(elementCollection.GetElement(counter));
                }

            }
            // In CSS mode, matches are only staged in temp_possibles for nth-child and text
            // filtering. Outside it, a non-empty match builds the response at once.
            if (isCssRequest)
            {
                mfr.temp_possibles = source;
            }
            else if(source.Count > 0)
            {
                Log.Log.DebugFormat("Creating marks for the found element for flow id {0} : step {1} :  token {2} ",
                    mfr.request.flow_id, mfr.request.step, token.GetHashCode());

                var marks = WalkThroughCollection(source, mfr, marksCache, mainWindowHandle, token);
                mfr.response = CreateResponse(mainWindowHandle, mfr, marks, marksCache,token);
            }
        }

        /// <summary>
        /// Second stage of a segmentation level. Requests with no staged matches are passed over.
        /// The rest are filtered by nth-child and then by attributes, and each ends either in
        /// final_possibles or queued for its next link.
        /// </summary>
        private void ProcessElementsForCss(List<MultiFindRequest> multiFindRequest, Dictionary<object, MarksV1> marksCache,
            Dictionary<IUIAutomationElement, Dictionary<int,List<MultiFindRequest>>> elementToPossiblesMapping,CancellationToken token)
        {
            foreach (var mfr in multiFindRequest)
            {
                if (mfr.temp_possibles == null || mfr.temp_possibles.Count == 0)
                {
                    continue;
                }

                // Nth-child runs before the attribute filters, so child_index counts raw matches.
                // For example, with child_index 2 only the second raw match is kept, and if an
                // attribute then drops it, nothing is left.
                NthChildFilteringForSegmentation(mfr);
                token.ThrowIfCancellationRequested();
                var finalPossibles = WildCardFilteringForSegmentation(mfr);
                // temp_possibles is cleared after filtering. Otherwise the next FindAll round
                // would see a non-empty list and skip this request, since the condition builders
                // only take requests whose temp_possibles is empty.
                mfr.temp_possibles = null;
                string response = string.Empty;
                
                if (mfr.request.next_desktop_selector == null)
                {
                    if (finalPossibles.Count > 0)
                    {
                        // Results are added to any possibles already gathered for this request,
                        // including those from other branches of the same chain.
                        mfr.final_possibles.AddRange(finalPossibles);
                    }
                }
                else
                {
                    // The request moves to its next selector link before it is queued under each
                    // surviving element. The recursive search therefore matches the child link,
                    // not the one just satisfied.
                    mfr.request = mfr.request.next_desktop_selector;
                    // The request is queued under each surviving element, so one request can be
                    // searched under several roots at the next level.
                    foreach (var possible in finalPossibles)
                    {
                        Dictionary<int, List<MultiFindRequest>> nextMfrMap = elementToPossiblesMapping.ContainsKey(possible) ?
                           elementToPossiblesMapping[possible] : null;
                        if (nextMfrMap == null)
                        {
                            nextMfrMap = new Dictionary<int, List<MultiFindRequest>>();
                            elementToPossiblesMapping.Add(possible, nextMfrMap);
                        }

                        // The inner key is the next link's lookup_scope, so requests that continue
                        // from the same element with the same scope share one queue.
                        List<MultiFindRequest> possibles = nextMfrMap.ContainsKey(mfr.request.lookup_scope) ?
                            nextMfrMap[mfr.request.lookup_scope] : null;
                        if (possibles == null)
                        {
                            possibles = new List<MultiFindRequest>();
                            nextMfrMap.Add(mfr.request.lookup_scope, possibles);
                        }

                        possibles.Add(mfr);
                    }
                }
            }
        }

        private void NthChildFilteringForSegmentation(MultiFindRequest mfr)
        {
            List<IUIAutomationElement> tempPossibles = mfr.temp_possibles;
            List<IUIAutomationElement> nthChildPossibles = new List<IUIAutomationElement>();

            // Same 1-based rule as NthChildFiltering, applied to the live elements collected for
            // segmentation. Index 1 keeps the first element, and 0 keeps them all.
            if (mfr.request.child_index > 0)
            {
                nthChildPossibles.Add(tempPossibles[mfr.request.child_index - 1]);
            }
            else
            {
                nthChildPossibles.AddRange(tempPossibles);
            }
            mfr.temp_possibles = nthChildPossibles;
        }
        /// <summary>
        /// Checks each staged element against every attribute, supporting startsWith, endsWith, "~"
        /// for contains, and "=". For example, the attributes name startsWith "Sa" and class_name =
        /// "Button" keep an element named "Save" with class "Button", since both match and 2 equals
        /// the attribute count. An empty attributes list keeps every element, because 0 matches
        /// equal 0 attributes.
        /// </summary>
        private List<IUIAutomationElement> WildCardFilteringForSegmentation(MultiFindRequest mfr)
        {
            List<IUIAutomationElement> temp = mfr.temp_possibles;
            List<IUIAutomationElement> final = new List<IUIAutomationElement>();
            // A request without an attributes list has nothing to filter on.
            if (mfr.request.attributes == null)
                return temp;
            for (int possible = 0; possible < temp.Count; possible++)
            {
                // An element is kept only when every attribute matched, so this works as an AND
                // over all attributes. An attribute with an operator or name not handled below
                // never matches, and that drops the element.
                int conditionMatch = 0;
                IUIAutomationElement element = temp[possible];
                // The value pattern text is read once for each element and reused by every
                // attribute check.
                string valuePattern = CommonUtil.GetPatternValue(element,
                    UIA_PropertyIds.UIA_ValueValuePropertyId);
                for (int j = 0; j < mfr.request.attributes.Count; j++)
                {
                    bool match = false;
                    var attribute = mfr.request.attributes[j];
                    if (attribute.type == "startsWith")
                    {
                        // The startsWith, endsWith and "~" checks are case-sensitive. Only the
                        // value_pattern and boolean checks under "=" fold case.
                        if (attribute.attribute == "automation_id" && element.CurrentAutomationId.StartsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "name" && element.CurrentName.StartsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "class_name" && element.CurrentClassName.StartsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "help_text" && element.CurrentHelpText.StartsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "value_pattern" && valuePattern.StartsWith(attribute.value))
                        {
                            match = true;
                        }
                    }
                    else if (attribute.type == "endsWith")
                    {
                        if (attribute.attribute == "automation_id" && element.CurrentAutomationId.EndsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "name" && element.CurrentName.EndsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "class_name" && element.CurrentClassName.EndsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "help_text" && element.CurrentHelpText.EndsWith(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "value_pattern" && valuePattern.EndsWith(attribute.value))
                        {
                            match = true;
                        }

                    }
                    else if (attribute.type == "~")
                    {
                        if (attribute.attribute == "automation_id" && element.CurrentAutomationId.Contains(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "name" && element.CurrentName.Contains(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "class_name" && element.CurrentClassName.Contains(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "help_text" && element.CurrentHelpText.Contains(attribute.value))
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "value_pattern" && valuePattern.Contains(attribute.value))
                        {
                            match = true;
                        }
                    }
                    else if (attribute.type == "=")
                    {
                        // Under "=", strings compare exactly. is_enabled and is_offscreen compare
                        // a lower-cased "true" or "false", built from the element's integer flag,
                        // against the lower-cased value, so "TRUE" matches an enabled element.
                        if (attribute.attribute == "automation_id" && attribute.value == element.CurrentAutomationId)
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "name" && attribute.value == element.CurrentName)
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "class_name" && attribute.value == element.CurrentClassName)
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "help_text" && attribute.value == element.CurrentHelpText)
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "is_enabled" &&
                                 attribute.value.ToLower().Equals((Convert.ToString(element.CurrentIsEnabled == 1).ToLower()))
                        )
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "is_offscreen" &&
                                 attribute.value.ToLower().Equals((Convert.ToString(element.CurrentIsOffscreen == 1).ToLower()))
                        )
                        {
                            match = true;
                        }
                        else if (attribute.attribute == "value_pattern" && attribute.value.ToLower().Equals(valuePattern.ToLower()))
                        {
                            match = true;
                        }
                    }

                    if (match)
                    {
                        conditionMatch++;
                    }
                }
                if (conditionMatch == mfr.request.attributes.Count)
                {
                    final.Add(element);
                }
            }
            return final;
        }
        /// <summary>
        /// Builds marks for live elements found by segmentation or by non-CSS multi-find. The
        /// request's is_display_selector_flow decides whether neighbour lookups run, and the token
        /// is checked before each element.
        /// </summary>
        protected List<MarksV1> WalkThroughCollection(List<IUIAutomationElement> elementCollection, MultiFindRequest mfr,
            Dictionary<object, MarksV1> marksCache, IntPtr hWnd, CancellationToken token)
        {
            var marks = new List<MarksV1>();
            var automation = AutomationUtil.GetAutomation();
            var treeWalker = automation.ControlViewWalker;
            for (int counter = 0; counter < elementCollection.Count; counter++)
            {
                token.ThrowIfCancellationRequested();
                var automationElement = elementCollection[counter];
                MarksV1 mark = new MarksV1();
                // Same shared-cache rule as above, keyed by the live UIA element. Marks built for
                // one step are reused for another step that finds the same element.
                if (!marksCache.ContainsKey(automationElement))
                {
                    marksCache.Add(automationElement, null);
                }

                MarksV1 cacheMark = marksCache[automationElement];
                if (cacheMark == null)
                {
                    // With is_display_selector_flow set, the marks skip parent, sibling and index
                    // lookups. Those fields stay empty and both indexes are -1.
                    mark = GenerateMarks(mfr.request.is_display_selector_flow,treeWalker,automationElement,automation,token);
                    
                    marksCache[automationElement] = mark;
                }
                else
                {
                    mark = cacheMark;
                }
                
                // Because cached marks are shared instances, setting element_text and
                // isValidationTip here also changes the mark that other steps receive for this
                // element.
                if (mfr.request.isValidationTip)
                {
                    mark.element_text = automationElement.GetCurrentPropertyValue(LEGACYIACCESSIBLEVALUEID).ToString();
                    mark.isValidationTip = true;
                }
                
                marks.Add(mark);
            }
            return marks;
        }

        /// <summary>
        /// Control-type pass of the combined multi-find search. Each qualifying request adds one
        /// AND of its control type and any is_enabled or is_offscreen conditions. One FindAll runs
        /// from element, and each request then picks its own elements from the shared result.
        /// </summary>
        public void CreatePropertyConditionAndFindForControlTypeProperty(List<MultiFindRequest> multiFind,
            IUIAutomation automation, IUIAutomationElementArray elementCollection, TreeScope treeScope,
            List<MultiFindRequest> process, IUIAutomationElement element, Dictionary<object, MarksV1> marksCache,
            List<IUIAutomationCondition> conditionOrList, bool isCssRequest,IntPtr mainWindowHandle, CancellationToken token)
        {

            process.Clear();
            conditionOrList.Clear();
            int tokenhashcode = token.GetHashCode();
            foreach (var request in multiFind)
            {
                bool cssAdditionalAttribute = false;
                if (isCssRequest && request.request.attributes != null)
                {
                    // Only "=" attributes can become UIA property conditions. Any startsWith,
                    // endsWith or "~" attribute means the broad control-type search must run, and
                    // the text matching happens later in WildCardFilteringForSegmentation.
                    foreach (var attribute in request.request.attributes)
                    {
                        if (attribute.type != "=")
                        {
                            cssAdditionalAttribute = true;
                            break;
                        }
                    }
                }
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                // Outside CSS mode, a request joins only while it has no response. In CSS mode it
                // joins when it has no attributes, or has a non-"=" attribute that the UIA
                // conditions cannot express, and no earlier pass has collected temp_possibles. A
                // control type of zero or less always excludes the request.
                if (((!isCssRequest && request.response == null) || 
                     (isCssRequest && (request.request.attributes == null || request.request.attributes.Count == 0 || cssAdditionalAttribute) &&
                      (request.temp_possibles == null || request.temp_possibles.Count == 0))) 
                    && request.request.control_type_id > 0)
                {
                    process.Add(request);

                    Log.Log.DebugFormat("Control type : {0} Token : {1} ", request.request.control_type_id, tokenhashcode);
                    conditionArray.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                        request.request.control_type_id));
                    // Only is_enabled and is_offscreen attributes are added to the AND here. Other
                    // attributes are left to the later filtering.
                    GetCssAdditionalPropertyConditions(request, conditionArray, automation);
                    var conditionAnd = automation.CreateAndConditionFromArray(conditionArray.ToArray());
                    // Each request adds one AND condition, and these are ORed into a single
                    // FindAll below. All pending requests share one tree traversal, and
                    // ProcessElements later works out which results belong to which request.
                    conditionOrList.Add(conditionAnd);
                    token.ThrowIfCancellationRequested();
                }
            }

            if (process.Count > 0)
            {
                Log.Log.DebugFormat("FindAll : calling using control type for {0} processes", process.Count);
                var conditionOrListArray = (conditionOrList.ToArray());
                token.ThrowIfCancellationRequested();
                // The OR condition is built only when at least one request took part, so the array
                // passed to CreateOrConditionFromArray is never empty.
                elementCollection = element.FindAll(treeScope,
                    automation.CreateOrConditionFromArray(conditionOrListArray));
            }


            // When no request took part, elementCollection stays as the value passed in, which
            // FindAll passes as null. No matching is done in that case.
            if (elementCollection != null)
            {
                Log.Log.DebugFormat("Number of elements found using control type : {0} for token {1} ", elementCollection.Length, tokenhashcode);
                foreach (var mfr in process)
                {
                    token.ThrowIfCancellationRequested();
                    // The control type id, as a decimal string, is matched against each element's
                    // CurrentControlType. ProcessElements also accepts any other listed property
                    // equal to that string.
                    ProcessElements(mfr, marksCache, process, elementCollection, mfr.request.control_type_id.ToString()
                        , isCssRequest, mainWindowHandle, token);
                }
            }
        }

        /// <summary>
        /// Property pass for automation id, name, class name or help text. GetPropertyCondition
        /// chooses the requests and their conditions. One combined FindAll runs if any request
        /// qualified, and ProcessElements sorts the shared result by each request's own value for
        /// this property.
        /// </summary>
        public void CreatePropertyConditionAndFind(string property, List<MultiFindRequest> multiFind,
            IUIAutomation automation, IUIAutomationElementArray elementCollection, TreeScope treeScope,
            List<MultiFindRequest> process, IUIAutomationElement element, Dictionary<object, MarksV1> marksCache,
            List<IUIAutomationCondition> conditionOrList,bool isCssRequest,IntPtr mainWindowHandle, CancellationToken token)
        {
            process.Clear();
            conditionOrList.Clear();
            int tokenhashcode = token.GetHashCode();
            string value = string.Empty;
            GetPropertyCondition(property,value,multiFind,automation,process,element,conditionOrList,isCssRequest,token);

            if (process.Count > 0)
            {
                Log.Log.DebugFormat("FindAll: calling using {0} for {1} processes", property, process.Count);
                var conditionOrListArray = (conditionOrList.ToArray());
                token.ThrowIfCancellationRequested();
                elementCollection = element.FindAll(treeScope,
                    automation.CreateOrConditionFromArray(conditionOrListArray));
            }


            if (elementCollection != null)
            {
                Log.Log.DebugFormat("Number of elements found using {0} are {1}", property, elementCollection.Length);

                foreach (var mfr in process)
                {
                    token.ThrowIfCancellationRequested();
                    // Any property other than automation id, name and class name takes help_text,
                    // the only other property this pass is called with.
                    value = property.Equals(AutomationElementTreeCache.automationIdProperty) ? mfr.request.automation_id
                        : property.Equals(AutomationElementTreeCache.nameProperty) ? mfr.request.name
                        : property.Equals(AutomationElementTreeCache.classNameProperty) ? mfr.request.class_name : mfr.request.help_text;
                    ProcessElements(mfr, marksCache, process, elementCollection, value,isCssRequest,mainWindowHandle,token);
                }
            }
        }

        

        /// <summary>
        /// Value-pattern pass, run only in CSS mode. A request joins when it has a non-blank
        /// value_pattern attribute and no staged matches. It then adds an AND of the Value
        /// property, its control type and any boolean conditions to the shared OR search.
        /// </summary>
        public void CreatePropertyConditionAndFindForAdditionalAttributes(List<MultiFindRequest> multiFind,IUIAutomation automation, IUIAutomationElementArray elementCollection, TreeScope treeScope,
            List<MultiFindRequest> process, IUIAutomationElement element, Dictionary<object, MarksV1> marksCache, List<IUIAutomationCondition> conditionOrList,
            bool isCssRequest,IntPtr mainWindowHandle, CancellationToken token)
        {

            process.Clear();
            conditionOrList.Clear();
            int tokenhashcode = token.GetHashCode();
            string value = string.Empty;
            foreach (var mfr in multiFind)
            {
                value = string.Empty;
                if (!isCssRequest || mfr.request.attributes == null)
                    continue;
                foreach (var attribute in mfr.request.attributes)
                {
                    // Only the first value_pattern attribute counts. In this pass, requests
                    // without one, or outside CSS mode, are skipped.
                    if ("value_pattern".Equals(attribute.attribute))
                    {
                        value = attribute.value;
                        break;
                    }
                }

                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                if (isCssRequest && (mfr.temp_possibles == null || mfr.temp_possibles.Count == 0) &&
                        !string.IsNullOrWhiteSpace(value)
                    )
                {
                    process.Add(mfr);

                    Log.Log.DebugFormat("valuePattern : {0} Token : {1} ", value, tokenhashcode);

                    conditionArray
                        .Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ValueValuePropertyId,
                            value));
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                            mfr.request.control_type_id));
                    GetCssAdditionalPropertyConditions(mfr, conditionArray, automation);
                    conditionOrList.Add(automation.CreateAndConditionFromArray(conditionArray.ToArray()));
                    token.ThrowIfCancellationRequested();
                }

            }

            if (process.Count > 0)
            {
                Log.Log.DebugFormat("FindAll : calling using valuePattern for {0} processes", process.Count);
                var conditionOrListArray = (conditionOrList.ToArray());
                token.ThrowIfCancellationRequested();
                elementCollection = element.FindAll(treeScope,
                    automation.CreateOrConditionFromArray(conditionOrListArray));
            }
            if (elementCollection != null)
            {
                Log.Log.DebugFormat("Number of elements found using valuePattern : {0} for token {1}", elementCollection.Length, tokenhashcode);
                foreach (var mfr in process)
                {
                    value = string.Empty;
                    foreach (var attribute in mfr.request.attributes)
                    {
                        if ("value_pattern".Equals(attribute.attribute))
                        {
                            value = attribute.value;
                            break;
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // The value is lower-cased because ProcessElements compares it against the
                    // lower-cased pattern value of each element.
                    ProcessElements(mfr, marksCache, process, elementCollection, value.ToLower(),isCssRequest,mainWindowHandle, token);
                }
            }
        }

        /// <summary>
        /// Fills process and conditionOrList for one property pass. Each qualifying request with a
        /// non-blank value for the property adds an AND of that property, its control type and any
        /// boolean conditions. propertyValue is a local copy that is overwritten for each request.
        /// </summary>
        private void GetPropertyCondition(string property, string propertyValue, List<MultiFindRequest> multiFind, IUIAutomation automation,
            List<MultiFindRequest> process, IUIAutomationElement element, List<IUIAutomationCondition> conditionOrList, bool isCssRequest
            , CancellationToken token)
        {
            foreach (var mfr in multiFind)
            {
                List<IUIAutomationCondition> conditionArray = new List<IUIAutomationCondition>();
                // Outside CSS mode, requests that already have a response are skipped. In CSS
                // mode, requests that already hold temp_possibles from an earlier property pass
                // are skipped, so a request is matched by the first property that finds it.
                if(!(isCssRequest || mfr.response != null) ||
                    (isCssRequest && (mfr.temp_possibles == null || mfr.temp_possibles.Count == 0)))
                {
                    if (property.Equals(AutomationElementTreeCache.automationIdProperty))
                    {
                        propertyValue = mfr.request.automation_id;
                        if (!String.IsNullOrWhiteSpace(propertyValue))
                        {
                            Log.Log.DebugFormat("Finding using property {0}:{1}", property, mfr.request.automation_id);
                            process.Add(mfr);
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId,
                                mfr.request.automation_id));

                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                                mfr.request.control_type_id));
                        }
                    }
                    else if (property.Equals(AutomationElementTreeCache.nameProperty))
                    {
                        propertyValue = mfr.request.name;
                        if (!String.IsNullOrWhiteSpace(propertyValue))
                        {
                            Log.Log.DebugFormat("Finding using property {0}:{1}", property, mfr.request.name);
                            process.Add(mfr);
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId,
                                    mfr.request.name));
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                                mfr.request.control_type_id));
                        }
                    }
                    else if (property.Equals(AutomationElementTreeCache.classNameProperty))
                    {
                        propertyValue = mfr.request.class_name;
                        if (!String.IsNullOrWhiteSpace(propertyValue))
                        {
                            Log.Log.DebugFormat("Finding using property {0}:{1}", property, mfr.request.class_name);
                            process.Add(mfr);
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ClassNamePropertyId,
                                    mfr.request.class_name));
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                                mfr.request.control_type_id));
                        }
                    }
                    else if (property.Equals(AutomationElementTreeCache.helpTextProperty))
                    {
                        propertyValue = mfr.request.help_text;
                        if (!String.IsNullOrWhiteSpace(propertyValue))
                        {
                            Log.Log.DebugFormat("Finding using property {0}:{1}", property, mfr.request.help_text);
                            process.Add(mfr);
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_HelpTextPropertyId,
                                    mfr.request.help_text));
                            conditionArray.Add(
                                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                                mfr.request.control_type_id));
                        }
                    }
                            
                    // A request whose property is blank adds no condition: an AND of only the
                    // extra is_enabled or is_offscreen conditions, or of none, would match far
                    // more than the request asks for.
                    if (conditionArray.Count == 0)
                        continue;
                    GetCssAdditionalPropertyConditions(mfr, conditionArray, automation);
                    // Each request's AND becomes one branch of the OR condition the caller
                    // searches with.
                    conditionOrList.Add(automation.CreateAndConditionFromArray(conditionArray.ToArray()));
                }
            }
                
        }
        /// <summary>
        /// Adds boolean conditions for is_enabled and is_offscreen attributes to a request's AND
        /// list, and other attribute names add nothing here. The attribute's operator is not
        /// checked, so any operator on these two names becomes an equality condition.
        /// </summary>
        private void GetCssAdditionalPropertyConditions(MultiFindRequest mfr, List<IUIAutomationCondition> conditionArray
            , IUIAutomation automation)
        {
            if (mfr.request.attributes == null || mfr.request.attributes.Count == 0)
            {
                return;
            }

            foreach (var attribute in mfr.request.attributes)
            {
                // Attributes with a blank value add no condition. "=" matching for them is left to
                // the later filtering.
                if (String.IsNullOrWhiteSpace(attribute.value))
                    continue;
                if ("is_enabled".Equals(attribute.attribute))
                {
                    // Any value other than "true", ignoring case, becomes false. "yes" or "1"
                    // therefore asks for disabled elements.
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsEnabledPropertyId,
                            attribute.value.ToString().ToLower().Equals("true")));
                }
                else if ("is_offscreen".Equals(attribute.attribute))
                {
                    conditionArray.Add(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsOffscreenPropertyId,
                            attribute.value.ToString().ToLower().Equals("true"))
                    );
                }
            }
        
        }
        /// <summary>
        /// The cache request used when walking to the parent and siblings in GenerateMarks.
        /// </summary>
        private IUIAutomationCacheRequest GetCacheRequestForGenerateMarks()
        {
            // A new cache request is made on each call, so each GenerateMarks call builds its own.
            var cacheRequest = AutomationUtil.GetAutomation().CreateCacheRequest();
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_AutomationIdPropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId);

            return cacheRequest;
        }

        #endregion MultiFind
    }
}
