/*
 * Locates elements in Java application windows through the Java Access Bridge and turns them into
 * marks with screen rectangles and neighbour details. A find first tries the element lookup cache.
 * It then walks the request's selector chain one level per link by child index, and falls back to
 * a depth-first search under the last matched element when a link fails. Each match passes through
 * GetElementLocalityContext for parent and sibling details, then CreateMarks builds marks and
 * refreshes the cache. The windowScaleFactor field is set at the start of each find and read later
 * when rectangles are built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Win32;
using ZalsaNor.Interface;
using static CalbeFen.CommonUtil;
using static CalbeFen.Logger;
using static CalbeFen.Win32.NativeMethods;
using static WindowsAccessBridgeInterop.AccessBridgeFunctions;

namespace ZalsaNor.Finder
{
    public class JavaFinderV1 : IFinderV3
    {

        /// <summary>
        /// Holds the target monitor's scale factor, or 1 when DisableScaleFactor is on. GetResponse
        /// and CreateMarks divide coordinates by it, so each find must set it before building any
        /// response.
        /// </summary>
        protected double windowScaleFactor;

        public ResponseV1 FindAllElementsByCondition(Request request, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            Log.Info("Redirecting FindAllElementsByCondition request to FindAllElementsByType.");
            return FindAllElementsByType(request, token);
        }

        /// <summary>
        /// Returns one of three results: a replayed cached element, a single element reached by
        /// walking the selector chain, or every element found by the fallback tree search.
        /// Cancellation and errors come back as dummy responses instead of exceptions.
        /// </summary>
        public ResponseV1 FindAllElementsByType(Request request, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            List<WindowsAccessBridgeInterop.JavaObjectHandle> handles = new List<WindowsAccessBridgeInterop.JavaObjectHandle>();
            ResponseV1 responseToReturn = null;
            var isCSSSelectorFlow = request.is_display_selector_flow;
            try
            {
                token.ThrowIfCancellationRequested();
                var functions = FinderBridge.JavaAccessBridge.Functions;
                // A handle string that doesn't parse leaves handle at 0, which then goes on as a
                // zero window pointer.
                int.TryParse(request.wnd_handle, out int handle); //handle for HwNd
                // Set before the cache check, because a cached response also builds its rectangles
                // from this factor.
                windowScaleFactor = DisableScaleFactor ? 1 : GetMonitorScaleFactor(new IntPtr(handle));
                functions.GetAccessibleContextFromHWND(new IntPtr(handle), out int vmid, out WindowsAccessBridgeInterop.JavaObjectHandle elementHandle); //accessible handle.
                // The root handle is listed before any early return, so the finally block releases
                // it even on a cache hit.
                handles.Add(elementHandle);

                var cachedResponse = GetResponseFromCache(request, handle, token);
                if (cachedResponse != null)
                {
                    Log.Debug("Found element in cache");
                    return cachedResponse;
                }

                IList<ElementLocalityContext> matchingElements = new List<ElementLocalityContext>();
                // requestToFind advances along next_desktop_selector, and each link describes one
                // level below the element matched by the previous link.
                var requestToFind = request; //request object (json) are serilazation and is linked list.
                var parentHandle = elementHandle;
                var parentElemHandle = default(WindowsAccessBridgeInterop.JavaObjectHandle);
                var parentElemContext = default(WindowsAccessBridgeInterop.AccessibleContextInfo);
                // count is the 1-based depth of the current link. It appears in the logs and gates
                // the leaf shortcut below.
                var count = 1;
                do
                {
                    token.ThrowIfCancellationRequested();
                    Log.Info($"({count})Request Name:{GetAttributeValue(requestToFind.attributes, "name")},CT:{requestToFind.control_type}," +
                        $"ChildrenCount:{GetAttributeValue(requestToFind.attributes, "children_count")},Index:{requestToFind.child_index - 1}");
                    // child_index is 1-based in the request while the bridge takes a 0-based
                    // position, so child_index 3 fetches the third child (position 2).
                    WindowsAccessBridgeInterop.JavaObjectHandle jh = functions.GetAccessibleChildFromContext(vmid, parentHandle, requestToFind.child_index - 1);
                    functions.GetAccessibleContextInfo(vmid, jh, out WindowsAccessBridgeInterop.AccessibleContextInfo contextInfo);
                    // Recorded before parentHandle can move down. If this link fails, the tree
                    // search then starts under the last matched element rather than under the
                    // failed child.
                    parentElemHandle = parentHandle;
                    parentElemContext = contextInfo;
                    handles.Add(jh);
                    Log.Info($"({jh.IsNull}) Element Name:{contextInfo?.name},Role:{contextInfo?.role}," +
                        $"ChildrenCount:{contextInfo?.childrenCount}, Index:{contextInfo?.indexInParent + 1}");

                    // From the second link onward, a leaf that exists and matches is returned at
                    // once. The rest of the chain is ignored.
                    if (!jh.IsNull && count > 1 && contextInfo.childrenCount == 0 && IsMatchingElement(requestToFind, contextInfo, isCSSSelectorFlow))
                    {
                        watch.Stop();
                        Log.Debug($"JavaFinderV1({count}): Step {request.step}, Time taken to find element with no children is {watch.ElapsedMilliseconds} ms");
                        responseToReturn = GetResponse(new IntPtr(handle), new List<ElementLocalityContext>() { GetElementLocalityContext(vmid, jh, functions, contextInfo.indexInParent, contextInfo) }, request, token);
                        break;
                    }

                    // A null contextInfo, for example when no child exists at that position, falls
                    // to the else branch and the tree search.
                    if (contextInfo != null && IsMatchingElement(requestToFind, contextInfo, isCSSSelectorFlow))
                    {
                        // The last link matched, so the walk ends with just this element.
                        if (requestToFind.next_desktop_selector == null)
                        {
                            watch.Stop();
                            Log.Debug($"JavaFinderV1({count}): Step {request.step}, Time taken to find matching element is {watch.ElapsedMilliseconds} ms");
                            responseToReturn = GetResponse(new IntPtr(handle), new List<ElementLocalityContext>() { GetElementLocalityContext(vmid, jh, functions, contextInfo.indexInParent, contextInfo) }, request, token);
                            break;
                        }
                        else if (requestToFind.next_desktop_selector != null)
                        {
                            // Descend one level. Example for chain A→B→C with child indexes 2, 1,
                            // 3: position 1 under the root must match A, position 0 under A must
                            // match B, and position 2 under B must match C.
                            requestToFind = requestToFind.next_desktop_selector;
                            parentHandle = jh;
                        }
                        else
                        {
                            Log.Debug($"JavaFinderV1({count}): Request object exhausted. Find elements with control type {requestToFind.control_type}, " +
                                $"name {requestToFind.name}, " +
                                $"index {requestToFind?.child_index - 1}");
                            watch.Restart();
                            Log.Debug($"JavaFinderV1({count}): For TreeTraversal Name {GetAttributeValue(requestToFind.attributes, "name")}, Control Type {requestToFind.control_type}, Children Conunt {GetAttributeValue(requestToFind.attributes, "children_count")} and Child index {requestToFind.child_index - 1}.");
                            TreeTraversal(functions, vmid, count == 1 ? elementHandle : parentElemHandle, matchingElements, requestToFind.control_type,
                                  GetAttribute(requestToFind.attributes, "name"), GetAttribute(requestToFind.attributes, "children_count"),
                                  requestToFind.child_index, isCSSSelectorFlow, token);
                            watch.Stop();
                            Log.Debug($"JavaFinderV1({count}): Step {request.step}, Time taken to find {matchingElements.Count} elements is {watch.ElapsedMilliseconds} ms");
                            responseToReturn = GetResponse(new IntPtr(handle), matchingElements, request, token);
                            break;
                        }
                    }
                    else
                    {
                        // On a mismatch at any depth, the remaining links are skipped and only the
                        // final link's criteria drive a search under the last matched ancestor.
                        // For example, if B fails in A→B→C, every node under A is tested against
                        // C.
                        Log.Debug($"JavaFinderV1({count}): Name, Control Type and Children Count didn't match.");
                        while (requestToFind.next_desktop_selector != null) { requestToFind = requestToFind.next_desktop_selector; }
                        watch.Restart();
                        Log.Debug($"JavaFinderV1({count}): For TreeTraversal Name {GetAttributeValue(requestToFind.attributes, "name")}, Control Type {requestToFind.control_type}, Children Conunt {GetAttributeValue(requestToFind.attributes, "children_count")} and Child index {requestToFind.child_index - 1}.");
                        TreeTraversal(functions, vmid, count == 1 ? elementHandle : parentElemHandle, matchingElements, requestToFind.control_type,
                            GetAttribute(requestToFind.attributes, "name"), GetAttribute(requestToFind.attributes, "children_count"),
                            requestToFind.child_index, isCSSSelectorFlow, token);
                        watch.Stop();
                        Log.Debug($"JavaFinderV1({count}): Step {request.step}, Time taken to find {matchingElements.Count} elements is {watch.ElapsedMilliseconds} ms");
                        responseToReturn = GetResponse(new IntPtr(handle), matchingElements, request, token);
                        break;
                    }
                    count++;
                }
                while (requestToFind != null); //json data from selector/RRE
            }
            catch (OperationCanceledException e)
            {
                // Cancellation anywhere, including inside TreeTraversal or CreateMarks, ends here
                // with a 500 dummy response and an empty message.
                Log.DebugFormat("An opeartion is cancelled for step: {0}| token:{1} ", request.step, e.CancellationToken.GetHashCode());
                return CommonUtil.DummyResponseObj(500, request.step, request.flow_id, "");
            }
            catch (FinderException fe)
            {
                Log.Error(fe.ToString());
                return fe.toDummyResponse(request);
            }
            catch (Exception e)
            {

                Log.Error(e.ToString());
                // Any other error is logged and turned into a generic 500 response, and the
                // finally block still runs.
                responseToReturn = CommonUtil.DummyResponseObj(500, request.step, request.flow_id, "Taldabex Player encountered an internal error. Please contact support for assistance");
            }
            finally
            {
                // Runs on every exit path, including the cache hit and the dummy responses.
                DisposeJavaHandles(handles);
                WindowsAccessBridgeInterop.JavaObjectHandle.FlushReleaseQueue();
            }
            return responseToReturn;
        }

        /// <summary>
        /// A link matches when three checks agree: its name rule, its control_type against the
        /// element role with spaces removed (control_type "pagetab" matches role "page tab"), and
        /// any children_count. In the CSS selector flow, a positive child_index must also equal
        /// indexInParent + 1.
        /// </summary>
        private bool IsMatchingElement(Request request, WindowsAccessBridgeInterop.AccessibleContextInfo elementCtxInfo, bool isCSSSelectorFlow)
        {
            //Getting values of the current node json request (name, children_count, control_type, actual_control_name, index)\
            string nameValue = GetAttributeValue(request.attributes, "name");
            string childrenCountValue = GetAttributeValue(request.attributes, "children_count");
            string roleValue = elementCtxInfo.role?.Replace(" ", "");

            //Logging for debugging purpose
            Log.Debug($"JavaFinderV1: name {nameValue} == {elementCtxInfo.name}, children_count {childrenCountValue} == {elementCtxInfo.childrenCount}," +
                $" controlType {request.control_type} == {roleValue}, index {request?.child_index}");

            //Supprting name with string start with, end with or containg
            var prop = GetAttribute(request.attributes, "name");
            var childrenCount = GetAttribute(request.attributes, "children_count");

            var isMatch = IsNameMatching(prop, elementCtxInfo) && request.control_type == roleValue
                                 && IsChildrenCountMatching(childrenCount, elementCtxInfo);

            // Outside the CSS selector flow, the index is not tested here because the chain walk
            // already fetched the child at that position.
            if (isCSSSelectorFlow && request.child_index > 0) isMatch = isMatch && IsIndexMatching(request.child_index, elementCtxInfo.indexInParent);

            return isMatch;
        }

        /// <summary>
        /// The comparison is on strings, so a children_count of "3" matches an element with 3
        /// children but "03" does not. An absent property matches any element.
        /// </summary>
        private bool IsChildrenCountMatching(AdditionalProperty property, WindowsAccessBridgeInterop.AccessibleContextInfo elementCtxInfo)
        {
            if (property != null)
            {
                return property.value == elementCtxInfo.childrenCount.ToString();
            }
            return true;
        }

        /// <summary>
        /// With no name property, any element passes. Otherwise the value is URL-decoded, so
        /// "Save%20As" becomes "Save As". It is then compared by the property's type with the
        /// element's name, or with its description when the name is blank. Comparisons are
        /// case-sensitive, and an unrecognized type never matches.
        /// </summary>
        private bool IsNameMatching(AdditionalProperty property, WindowsAccessBridgeInterop.AccessibleContextInfo elementCtxInfo)
        {
            var elementName = GetNameOrDescription(elementCtxInfo);
            if (property != null)
            {
                var propName = WebUtility.UrlDecode(property.value);
                Log.DebugFormat("decoded name property : {0}", propName);
                switch (property.type)
                {
                    case "startsWith":
                        return elementName.StartsWith(propName);
                    case "endsWith":
                        return elementName.EndsWith(propName);
                    case "~":
                        return elementName.Contains(propName);
                    case "=":
                        return elementName.Equals(propName);
                    default:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts the element's 0-based indexInParent to the request's 1-based index, so
        /// requestIndex 3 matches indexInParent 2. A non-positive requestIndex never matches.
        /// </summary>
        private bool IsIndexMatching(int requestIndex, int indexInParent)
        {
            if (requestIndex > 0)
            {
                return requestIndex == indexInParent + 1;
            }
            return false;
        }

        /// <summary>
        /// A failing dispose is logged and the loop continues, so one bad handle does not leave the
        /// rest unreleased.
        /// </summary>
        private void DisposeJavaHandles(List<WindowsAccessBridgeInterop.JavaObjectHandle> handles)
        {
            foreach (WindowsAccessBridgeInterop.JavaObjectHandle handle in handles)
            {
                try
                {
                    handle.Dispose();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }

        /// <summary>
        /// Only the first attribute with the given name counts, and a null list yields null.
        /// </summary>
        private string GetAttributeValue(List<AdditionalProperty> attributes, string attribute)
        {
            return attributes?.Where(x => x.attribute == attribute)?.FirstOrDefault()?.value;
        }

        private AdditionalProperty GetAttribute(List<AdditionalProperty> attributes, string attribute)
        {
            return attributes?.Where(x => x.attribute == attribute)?.FirstOrDefault();
        }


        /// <summary>
        /// The window rectangle from GetTargetWindowSize is scaled by windowScaleFactor and becomes
        /// the response root. Every mark receives the total match count as its index, for example
        /// "3" for three matches. updateElementInCache is false only when replaying a cached
        /// element, which leaves the cache untouched.
        /// </summary>
        private ResponseV1 GetResponse(IntPtr handle, IList<ElementLocalityContext> contexts, Request request
            , System.Threading.CancellationToken token = default(System.Threading.CancellationToken), bool updateElementInCache = true)
        {
            token.ThrowIfCancellationRequested();
            int result;
            RECT rec;
            int topYOffset, leftXOffset, captionHeight;
            result = GetTargetWindowSize(handle, out rec, out topYOffset, out leftXOffset, out captionHeight);
            ScaleWindowRect(ref rec, windowScaleFactor);
            IList<MarksV1> marks = CreateMarks(contexts, request, contexts.Count.ToString(), token, updateElementInCache);
            return CreateResponse(request, rec, marks);
        }

        /// <summary>
        /// Performs a depth-first, pre-order search from handle. Each node is tested, then its
        /// children in order, and matches are appended to contexts in visit order. A node whose
        /// info can't be read, or whose role is "unknown" or "table", is skipped together with its
        /// whole subtree. Children count and index are checked only in the CSS selector flow.
        /// </summary>
        private void TreeTraversal(WindowsAccessBridgeInterop.AccessBridgeFunctions jabFunctions, int vmid, WindowsAccessBridgeInterop.JavaObjectHandle handle,
            IList<ElementLocalityContext> contexts, string controlType, AdditionalProperty nameProperty,
            AdditionalProperty childrenCountProperty, int childIndex, bool isCSSSelectorFlow, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            jabFunctions.GetAccessibleContextInfo(vmid, handle, out WindowsAccessBridgeInterop.AccessibleContextInfo contextInfo);

            if (contextInfo == null || contextInfo.role == "unknown" || contextInfo.role == "table")
            {
                return;
            }
            var isMatched = controlType.Equals(contextInfo.role?.Replace(" ", ""))
                            && IsNameMatching(nameProperty, contextInfo);

            if (isCSSSelectorFlow)
            {
                isMatched = isMatched && IsChildrenCountMatching(childrenCountProperty, contextInfo);
                if (childIndex > 0) isMatched = isMatched && IsIndexMatching(childIndex, contextInfo.indexInParent);
            }

            if (isMatched)
            {
                contexts.Add(GetElementLocalityContext(vmid, handle, jabFunctions, contextInfo.indexInParent, contextInfo));
            }

            // Children are fetched by raw index, so every child is counted, hidden ones included.
            int childrenCount = contextInfo.childrenCount;
            for (int i = 0; i < childrenCount; i++)
            {
                token.ThrowIfCancellationRequested();
                WindowsAccessBridgeInterop.JavaObjectHandle childHandle = jabFunctions.GetAccessibleChildFromContext(vmid, handle, i);
                // A null child ends the scan of this node's children, so later siblings are not
                // visited.
                if (childHandle.IsNull)
                { break; }

                TreeTraversal(jabFunctions, vmid, childHandle, contexts, controlType, nameProperty,
                        childrenCountProperty, childIndex, isCSSSelectorFlow, token);
            }

            // Disposed only after its subtree is searched, since its children were fetched through
            // it. This applies to the handle the caller passed in as well.
            handle.Dispose(); //useless handles
        }

        /// <summary>
        /// The response built here carries status 200 even when marks is empty. The root bounds
        /// come from the already scaled window rectangle.
        /// </summary>
        private ResponseV1 CreateResponse(Request request, RECT rec, IList<MarksV1> marks)
        {
            var responseObj = new ResponseV1();
            responseObj.marksHierarchy = marks;
            responseObj.step = request.step;
            responseObj.wnd_handle = request.wnd_handle;
            responseObj.processId = request.processId;
            responseObj.finder_request_id = request.finder_request_id;
            responseObj.flow_id = request.flow_id;
            responseObj.status = 200;
            responseObj.RootBottom = rec.Bottom;
            responseObj.RootLeft = rec.Left;
            responseObj.RootRight = rec.Right;
            responseObj.RootTop = rec.Top;
            return responseObj;
        }

        public ResponseV1 FindFirstByType(Request request, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            Log.Info("Redirecting FindFirstByType request to FindAllElementsByType.");
            return FindAllElementsByType(request, token);
        }

        public void FindAllElementsByConditionForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<Object, MarksV1> marksCache,
            bool isEditor, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {

        }

        public void FindAllElementsByTypeForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<Object, MarksV1> marksCache,
            bool isEditor, bool isAutomaticCssSelectorRequest, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {

        }
        public string GenerateElementInformationForMultiFind(IntPtr mainWindowHandle, List<Object> cachedElement, Dictionary<Object, MarksV1> marksCache,
                                                       MultiFindRequest request, System.Threading.CancellationToken token)
        {
            return string.Empty;
        }

        /// <summary>
        /// Builds one mark per context, in order. When updateElementInCache is set and the request
        /// has a finder_request_id, that id's cached entries are removed first, and each mark then
        /// receives a fresh lookup_id from the cache.
        /// </summary>
        private IList<MarksV1> CreateMarks(IList<ElementLocalityContext> contexts, Request request, string index
            , System.Threading.CancellationToken token = default(System.Threading.CancellationToken), bool updateElementInCache = true)
        {
            if (updateElementInCache && request.finder_request_id != null)
                ElementLookupCacheV2.Instance.RemoveElement(request.finder_request_id);
            int.TryParse(request.wnd_handle, out int handle);
            // This factor is only logged; the rectangle arithmetic below uses windowScaleFactor.
            var monitorScalingFactor = CommonUtil.GetMonitorScaleFactor(new IntPtr(handle));
            Log.Info($"Monitor scaleFactor used for step {request.step} is {monitorScalingFactor}.");

            IList<MarksV1> marksList = new List<MarksV1>();
            foreach (ElementLocalityContext context in contexts)
            {
                token.ThrowIfCancellationRequested();
                var contextInfo = context.ElementCtx;
                var marks_v1 = new MarksV1();
                marks_v1.automation_id = request.automation_id;
                marks_v1.name = GetNameOrDescription(contextInfo);
                marks_v1.accessibilityType = "java";
                // The type reported here comes from role_en_US, while matching uses role.
                marks_v1.control_type_name = contextInfo.role_en_US?.Replace(" ", "");
                marks_v1.flow_id = request.flow_id;
                marks_v1.help_text = contextInfo.description;
                marks_v1.step = request.step;
                marks_v1.wnd_handle = request.wnd_handle;
                marks_v1.request_initiator = request.request_initiator;
                marks_v1.finder_request_id = request.finder_request_id;
                marks_v1.index = index;
                // Coordinates are divided by windowScaleFactor and truncated. With a factor of
                // 1.5, x 300 and width 150 give left 200 and right 300.
                marks_v1.rect_bottom = (int)((contextInfo.y + contextInfo.height) / windowScaleFactor);
                marks_v1.rect_left = (int)(contextInfo.x / windowScaleFactor);
                marks_v1.rect_right = (int)((contextInfo.x + contextInfo.width) / windowScaleFactor);
                marks_v1.rect_top = (int)(contextInfo.y / windowScaleFactor);

                // Parent and sibling fields stay unset when that neighbour wasn't found; for
                // example, a first child has no previous sibling.
                if (context.ParentCtx != null)
                {
                    marks_v1.p_control_type = context.ParentCtx.role?.Replace(" ", "");
                    marks_v1.p_name = GetNameOrDescription(context.ParentCtx);
                }
                if (context.NextElementCtx != null)
                {
                    marks_v1.ns_control_type = context.NextElementCtx.role?.Replace(" ", "");
                    marks_v1.ns_name = GetNameOrDescription(context.NextElementCtx);
                }
                if (context.PreviousElementCtx != null)
                {
                    marks_v1.ps_control_type = context.PreviousElementCtx.role?.Replace(" ", "");
                    marks_v1.ps_name = GetNameOrDescription(context.PreviousElementCtx);
                }

                UpdateLookupId(request, updateElementInCache, context, marks_v1);
                marksList.Add(marks_v1);
            }
            return marksList;
        }

        /// <summary>
        /// When caching, the element and its three neighbour contexts are stored, and the id
        /// returned by the cache becomes lookup_id. Otherwise the request's own lookup_id is
        /// echoed, which keeps the id unchanged when a cached element is replayed.
        /// </summary>
        private static void UpdateLookupId(Request request, bool updateElementInCache, ElementLocalityContext ctx, MarksV1 marks)
        {
            if (updateElementInCache && request.finder_request_id != null)
                marks.lookup_id = ElementLookupCacheV2.Instance.AddOrUpdateElement(request.finder_request_id,
                    new ZalsaNor.Model.JavaElement(ctx.ElementCtx, ctx.ParentCtx, ctx.NextElementCtx, ctx.PreviousElementCtx));
            else
                marks.lookup_id = request.lookup_id;
        }

        /// <summary>
        /// Falls back to the description when the name is null, empty or whitespace.
        /// </summary>
        private string GetNameOrDescription(WindowsAccessBridgeInterop.AccessibleContextInfo element)
        {
            return !String.IsNullOrWhiteSpace(element.name) ? element.name : element.description;
        }

        /// <summary>
        /// Returns null when index is past the last child. For an element at position 4 under a
        /// parent with 5 children, index 5 is not below 5, so there is no next sibling.
        /// </summary>
        private WindowsAccessBridgeInterop.AccessibleContextInfo GetNextElement(int vmid, WindowsAccessBridgeInterop.JavaObjectHandle parentHandle, WindowsAccessBridgeInterop.AccessBridgeFunctions functions, int index, int totalElements)
        {
            WindowsAccessBridgeInterop.AccessibleContextInfo context = null;
            if (totalElements > index)
            {
                WindowsAccessBridgeInterop.JavaObjectHandle jh = functions.GetAccessibleChildFromContext(vmid, parentHandle, index);
                functions.GetAccessibleContextInfo(vmid, jh, out context);
            }
            return context;
        }
        /// <summary>
        /// Returns null for index -1, which is what an element at position 0 passes.
        /// </summary>
        private WindowsAccessBridgeInterop.AccessibleContextInfo GetPreviousElement(int vmid, WindowsAccessBridgeInterop.JavaObjectHandle parentHandle, WindowsAccessBridgeInterop.AccessBridgeFunctions functions, int index)
        {
            WindowsAccessBridgeInterop.AccessibleContextInfo context = null;
            if (index >= 0)
            {
                WindowsAccessBridgeInterop.JavaObjectHandle jh = functions.GetAccessibleChildFromContext(vmid, parentHandle, index);
                functions.GetAccessibleContextInfo(vmid, jh, out context);
            }
            return context;
        }
        /// <summary>
        /// The index given here is the element's 0-based indexInParent, used for sibling lookup.
        /// </summary>
        private ElementLocalityContext GetElementLocalityContext(int vmid, WindowsAccessBridgeInterop.JavaObjectHandle elementHandle, WindowsAccessBridgeInterop.AccessBridgeFunctions functions, int index, WindowsAccessBridgeInterop.AccessibleContextInfo elementCtxInfo)
        {
            WindowsAccessBridgeInterop.JavaObjectHandle parentHandle = functions.GetAccessibleParentFromContext(vmid, elementHandle);
            functions.GetAccessibleContextInfo(vmid, parentHandle, out WindowsAccessBridgeInterop.AccessibleContextInfo parentElementCtxInfo);
            // If the parent's info can't be read, childrenCount falls back to 0 and no next
            // sibling is looked up.
            return new ElementLocalityContext
            {
                NextElementCtx = GetNextElement(vmid, parentHandle, functions, index + 1, parentElementCtxInfo?.childrenCount ?? 0),
                PreviousElementCtx = GetPreviousElement(vmid, parentHandle, functions, index - 1),
                ParentCtx = parentElementCtxInfo,
                ElementCtx = elementCtxInfo
            };
        }

        /// <summary>
        /// Served only for stable elements with a positive lookup_id. The stored contexts are
        /// replayed as they are, without reading the live tree again, and with updateElementInCache
        /// false. A missing entry or one of another type throws inside the try and is logged, and
        /// the null result sends the caller on to a live search.
        /// </summary>
        private ResponseV1 GetResponseFromCache(Request request, int handle, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            if (request.is_element_stable && request.lookup_id > 0)
            {
                try
                {
                    var elementInfo = (ZalsaNor.Model.JavaElement)ElementLookupCacheV2.Instance
                        .GetElement(request.finder_request_id, request.lookup_id)?.getElement();

                    var localityContext = new ElementLocalityContext
                    {
                        ElementCtx = elementInfo.ElementCtx,
                        ParentCtx = elementInfo.ParentCtx,
                        NextElementCtx = elementInfo.NextSiblingCtx,
                        PreviousElementCtx = elementInfo.PreviousSiblingCtx
                    };
                    return GetResponse(new IntPtr(handle), new List<ElementLocalityContext> { localityContext }, request, token, false);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first request is served, by a full tree search from the window root with no
        /// selector chain. The scale factor is set here from the target window, as in a find.
        /// </summary>
        public ResponseV1[] FindAllElementsByConditionForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, System.Threading.CancellationToken token)
        {
            Log.DebugFormat("Segmentation for TAMS");
            var functions = FinderBridge.JavaAccessBridge.Functions;
            MultiFindRequest multiFindSegmentRequest = null;
            // An empty list returns the dummy multi-find response without touching the bridge.
            if (multiFindRequest.Count > 0)
                multiFindSegmentRequest = multiFindRequest.First();
            else
                return CommonUtil.DummyResponseForMultiFind(multiFindRequest);


            //Finding app handle through the available winadp
            var request = multiFindSegmentRequest.request;
            int.TryParse(multiFindSegmentRequest.wnd_handle, out int handle); //handle for HwNd
            try
            {
                // Set before the search so GetResponse scales the rectangles for this window.
                windowScaleFactor = DisableScaleFactor ? 1 : GetMonitorScaleFactor(new IntPtr(handle));
                functions.GetAccessibleContextFromHWND(new IntPtr(handle),
                out int vmid, out WindowsAccessBridgeInterop.JavaObjectHandle elementHandle);


                IList<ElementLocalityContext> matchingElements = new List<ElementLocalityContext>();
                var isCSSSelectorFlow = request.is_display_selector_flow;
                // The root handle goes straight to TreeTraversal, which disposes it once the
                // search is done.
                TreeTraversal(functions, vmid, elementHandle, matchingElements, request.control_type,
                     GetAttribute(request.attributes, "name"), GetAttribute(request.attributes, "children_count"),
                     request.child_index, isCSSSelectorFlow, token);
                ResponseV1 responseObj = GetResponse(new IntPtr(handle), matchingElements, request, token);
                return new ResponseV1[] { responseObj };
            }
            catch (Exception e)
            {
                // Any failure, cancellation included, yields the dummy multi-find response for the
                // whole list.
                Log.Error(e);
                return CommonUtil.DummyResponseForMultiFind(multiFindRequest);
            }
        }
    }
}
