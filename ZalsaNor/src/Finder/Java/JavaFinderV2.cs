/*
 * Locates one element in a Java window through the Java Access Bridge by walking a chain of
 * selector requests down from the window root. A cached response is returned when one is
 * available. Otherwise each request is matched first by its child index under the current node
 * and, failing that, by a time-limited walk of the tree. If the exact chain fails, a reduced chain
 * of the requests that carry both a control type and a name is retried with tree walks only.
 * Failure and cancellation become 404 and 500 dummy responses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Timers;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Helper;
using ZalsaNor.Interface;
using WindowsAccessBridgeInterop;

namespace ZalsaNor.Finder.Java
{
    public class JavaFinderV2 : FinderV3Adapter
    {
        /// <summary>
        /// Time budget for each tree walk; a timer checks it every 30 ms, so a walk may run
        /// slightly past it before it is cancelled.
        /// </summary>
        private const long MAX_TREE_TRAVERSE_TIME_MS = 1500;

        /// <summary>
        /// Overwritten on every FindAllElementsByType call, as is the generator below.
        /// </summary>
        private double windowScaleFactor;
        private JavaFinderResponseGenerator _finderResponseGenerator;

        /// <summary>
        /// Conditions aren't handled separately; the request takes the by-type path.
        /// </summary>
        public override ResponseV1 FindAllElementsByCondition(Request request, CancellationToken token = default)
        {
            Log.Info("Redirecting FindAllElementsByCondition request to FindAllElementsByType.");
            return FindAllElementsByType(request, token);
        }

        public override ResponseV1 FindAllElementsByType(Request request, CancellationToken token = default)
        {
            var stopwatch = Stopwatch.StartNew();
            // An unparsable handle leaves 0 and yields IntPtr.Zero.
            int.TryParse(request.wnd_handle, out var windowHandle);
            var windowHwnd = new IntPtr(windowHandle);
            // The factor is fixed at 1.0 when scaling is disabled, and it goes to the generator
            // used for both the cache lookup and the final response.
            windowScaleFactor = CommonUtil.DisableScaleFactor ? 1.0 : CommonUtil.GetMonitorScaleFactor(windowHwnd);
            _finderResponseGenerator = new JavaFinderResponseGenerator(windowScaleFactor);

            var cachedResponse = _finderResponseGenerator.GetResponseFromCache(request, windowHandle, token);
            if (cachedResponse != null)
            {
                Log.Debug("Found element in cache");
                return cachedResponse;
            }

            var accessibleWindow = FinderBridge.JavaAccessBridge.CreateAccessibleWindow(windowHwnd);
            Log.Debug($"Start finding for window {windowHandle} vmid={accessibleWindow.JvmId}");
            // The chain is the request followed by each next_desktop_selector in turn.
            var requestsChain = BuildRequestsChain(request);

            var requestsChainWithName = FilterControlNameRequestsChain(requestsChain);

            var rootNode = new JavaNode(accessibleWindow);
            JavaNode node;
            try
            {
                token.ThrowIfCancellationRequested();
                // The fuzzy pass runs only when the exact pass returns null. A timed-out tree walk
                // throws instead, so it lands in the cancellation handler and never reaches the
                // fuzzy pass.
                node = ProcessRequestsChain(requestsChain, rootNode, token) ?? ProcessRequestsChain(requestsChainWithName, rootNode, token, true); //if failed and there is no attributes everything will be calculated again
                if (node == null)
                    throw new Exception("Element is not found");
            }
            catch (OperationCanceledException operationCanceledException)
            {
                Log.DebugFormat("An operation is cancelled for step: {0}| token:{1} ", request.step,
                    operationCanceledException.CancellationToken.GetHashCode());
                // Reached on caller cancellation, and also when a tree walk exceeds its time
                // budget, since both raise the same exception type.
                return CommonUtil.DummyResponseObj(500, request.step, request.flow_id, "");
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                stopwatch.Stop();
                Log.DebugFormat("Cannot find element in {0} ms", stopwatch.ElapsedMilliseconds);
                return CommonUtil.DummyResponseObj(404, request.step, request.flow_id,
                    "Elements are not found using request parameters");
            }

            stopwatch.Stop();
            Log.DebugFormat("Processed total is {0} ms", stopwatch.ElapsedMilliseconds);
            // Runs on the success path only, after the search is done.
            JavaObjectHandle.FlushReleaseQueue();
            return _finderResponseGenerator.GetResponse(windowHwnd, new List<JavaElementLocalityContextV2>()
            {
                new JavaElementLocalityContextV2(node)
            }, request, token, true // we always consider ">" for java because it does complete mapping of parents with children in the tree
                );
        }


        private JavaNode ProcessRequestsChain(List<Request> requestsChain, JavaNode root, CancellationToken token, bool fuzzy = false)
        {
            // An empty chain, such as a reduced chain with no named requests, counts as not found.
            if(requestsChain.Count ==0) return null;
            int stepCounter = 0;
            var javaNode = root;
            Log.DebugFormat("Processing {0} request chain", fuzzy?"blurred":"exact");
            foreach (var request in requestsChain)
            {
                Log.DebugFormat("Processing {1} request for step: {0} ", request.step, stepCounter);
                token.ThrowIfCancellationRequested();
                if (fuzzy)
                {
                    javaNode = ProcessRequestTree(request, javaNode, token);
                }
                else
                {
                    // Exact mode tries the direct child at the requested index first. It walks the
                    // tree from the current node only when that child is absent or doesn't match.
                    javaNode = ProcessRequest(request, javaNode, token) ??
                               ProcessRequestTree(request, javaNode, token);
                }

                // One failed step fails the whole chain; no other candidates of earlier steps are
                // revisited.
                if (javaNode == null)
                    return null;
                ++stepCounter;
            }

            var rect = javaNode.Properties.Rect;
            // A node with zero width or height, including one whose screen rectangle is
            // unavailable, is treated as not found.
            if (rect.Width == 0 || rect.Height == 0) return null;
            return javaNode;
        }

        private JavaNode ProcessRequest(Request request, JavaNode javaNode, CancellationToken token)
        {
            var isCssSelectorFlow = request.is_display_selector_flow;
            var stopwatch = Stopwatch.StartNew();
            Log.DebugFormat("Finding by index for step: {0}, start at depth: {1}", request.step, javaNode.Depth);
            // child_index is 1-based and GetIndexInParent is 0-based, so child_index 3 selects the
            // child whose index in parent is 2.
            var requiredChildIndex = request.child_index - 1;
            var children = javaNode.GetChildren();
            JavaNode resultingJavaNode = null;
            foreach (var child in children)
            {
                token.ThrowIfCancellationRequested();
                if (!child.GetIndexInParent().Equals(requiredChildIndex)) continue;
                resultingJavaNode = new JavaNode(child);
                // Only the first child with that index is checked; if it fails the match, no other
                // child is tried.
                break;
            }

            if (resultingJavaNode != null && IsMatchingElement(request, resultingJavaNode, isCssSelectorFlow))
            {
                stopwatch.Stop();
                Log.DebugFormat("Node is found for step: {0} in {1} ms", request.step, stopwatch.ElapsedMilliseconds);
                return resultingJavaNode;
            }

            stopwatch.Stop();
            Log.DebugFormat("Node is not found for step: {0} in {1} ms", request.step, stopwatch.ElapsedMilliseconds);
            return null;
        }

        private JavaNode ProcessRequestTree(Request request, JavaNode javaNode, CancellationToken token)
        {
            var isCssSelectorFlow = request.is_display_selector_flow;
            var stopwatch = Stopwatch.StartNew();
            Log.DebugFormat("Finding by tree traverse for step: {0}, start at depth: {1}", request.step, javaNode.Depth);
            var localTokenSource = new CancellationTokenSource();
            // The walker sees only the local token, so both caller cancellation and the time
            // budget reach it through this timer within about 30 ms.
            var timer = new System.Timers.Timer(30);
            timer.Elapsed += (sender, args) =>
            {
                if (stopwatch.ElapsedMilliseconds <= MAX_TREE_TRAVERSE_TIME_MS && !token.IsCancellationRequested) return;
                Log.DebugFormat("Cancelled finding by tree cause time is {0} ms (max {1} ms)", stopwatch.ElapsedMilliseconds, MAX_TREE_TRAVERSE_TIME_MS);
                localTokenSource.Cancel();
                timer.Stop();
            };
            timer.AutoReset = true;
            timer.Enabled = true;
            var nodesCountProcessed = 0;
            JavaNode javaNodeFound;
            try
            {
                javaNodeFound = new JavaAccessibilityWalker(localTokenSource.Token).WalkToMatch(javaNode,
                    node =>
                    {
                        ++nodesCountProcessed;
                        // Only role and name are checked here, not children count or index.
                        return IsMatchingElementWithoutIndex(request, node);
                    });
            }
            catch (OperationCanceledException)
            {
                timer.Stop();
                // Timeouts and caller cancellation both leave through this exception, which ends
                // the whole search instead of falling back.
                throw new OperationCanceledException();
            }

            stopwatch.Stop();
            timer.Stop();
            Log.DebugFormat("Node is {3}found for step: {0} after {1} nodes checked in {2} ms", request.step, nodesCountProcessed,
                stopwatch.ElapsedMilliseconds, javaNodeFound == null ? "not " : "");
            return javaNodeFound;
        }

        /// <summary>
        /// Follows the linked requests until next_desktop_selector is null, keeping the original
        /// request first.
        /// </summary>
        private List<Request> BuildRequestsChain(Request request)
        {
            List<Request> chain = new List<Request>() { request };
            while (request.next_desktop_selector != null)
            {
                request = request.next_desktop_selector;
                chain.Add(request);
            }

            return chain;
        }
        /// <summary>
        /// Keeps the requests that have a non-blank control type and a non-blank name attribute,
        /// then appends every request after the last kept one. Example: for chain A, B, C, D, E
        /// where only A and C have both, the result is A, C, D, E. When no request has both, the
        /// result is empty.
        /// </summary>
        private List<Request> FilterControlNameRequestsChain(List<Request> chain)
        {
            var listWithAttributes = chain.FindAll((Request request) =>
           {
               AdditionalProperty nameAttribute = GetAttribute(request.attributes, "name");
               bool hasControl = request.control_type != null && request.control_type.Trim().Length > 0;
               bool hasAttributeName = nameAttribute != null && nameAttribute.value.Trim().Length > 0;
               return hasAttributeName && hasControl;
           });
            if (listWithAttributes.Count == 0) return listWithAttributes;
            Request lastRequestWithName = listWithAttributes[listWithAttributes.Count - 1];
            var index = chain.FindLastIndex((request) => request == lastRequestWithName);
            var rest = chain.Count - 1 - index;
            if(rest >= 0)
            listWithAttributes.AddRange(chain.GetRange(index + 1, rest));    

            return listWithAttributes;
        }

        private bool IsMatchingElement(Request request, JavaNode node, bool isCssSelectorFlow)
        {
            var role = node.Properties.Role?.Replace(" ", "");
            var nameProperty = GetAttribute(request.attributes, "name");
            var childrenCountProperty = GetAttribute(request.attributes, "children_count");
            // Spaces are removed from the role before comparing, so a role of "push button"
            // matches control_type "pushbutton". Children count is compared as text.
            var isMatch = (role == request.control_type) &&
                          IsNameMatching(nameProperty, node.Properties.NameOrDescription) &&
                          IsChildrenCountMatching(childrenCountProperty, node.Properties.ChildrenCount);

            // The index check applies only in the display selector flow and only for a positive
            // child_index.
            if (isCssSelectorFlow && (request.child_index > 0))
            {
                isMatch = isMatch && IsIndexMatching(request.child_index, node.Data.GetIndexInParent());
            }

            return isMatch;
        }

        private bool IsMatchingElementWithoutIndex(Request request, JavaNode node)
        {
            var role = node.Properties.Role?.Replace(" ", "");
            var nameProperty = GetAttribute(request.attributes, "name");
            return request.control_type == role && IsNameMatching(nameProperty, node.Properties.NameOrDescription);
        }

        private bool IsChildrenCountMatching(AdditionalProperty property, int childrenCount)
        {
            // A missing children_count attribute accepts any count.
            return property == null || property.value == childrenCount.ToString();
        }

        private bool IsNameMatching(AdditionalProperty property, string elementName)
        {
            if (null == property) return true;
            // The value is URL-decoded before comparing, so "Save%20As" matches a name of "Save
            // As".
            string decodedValue = System.Net.WebUtility.UrlDecode(property.value);
            switch (property.type)
            {
                case "startsWith":
                    {
                        return elementName.StartsWith(decodedValue);
                    }
                case "endsWith":
                    {
                        return elementName.EndsWith(decodedValue);
                    }
                case "~":
                    {
                        return elementName.Contains(decodedValue);
                    }
                case "=":
                    {
                        return elementName.Equals(decodedValue);
                    }
                // An unknown operator never matches.
                default: return false;
            }

        }

        private bool IsIndexMatching(int requestIndex, int indexInParent)
        {
            // Converts the 0-based parent index to the request's 1-based index; a non-positive
            // request index never matches.
            return requestIndex > 0 && requestIndex == indexInParent+1;
        }

        private AdditionalProperty GetAttribute(List<AdditionalProperty> properties, string attribute)
        {
            // A null attribute list, or one with no attribute of that name, gives null, which the
            // match helpers treat as no constraint.
            return properties?.Where(x => x.attribute == attribute).FirstOrDefault();
        }

        /// <summary>
        /// Handled like a search for all elements; the result holds the single node found.
        /// </summary>
        public override ResponseV1 FindFirstByType(Request request, CancellationToken token = default)
        {
            Log.Info("Redirecting FindFirstByType request to FindAllElementsByType.");
            return FindAllElementsByType(request, token);
        }
    }
}
