/*
 * Builds what a finder response needs for a Java accessibility element: the element plus its
 * parent and its previous and next siblings, turned into marks with scaled bounds.
 * JavaAccessibilityWalker walks the Java accessibility tree depth first and links each node it
 * builds to its parent and neighbours, so a match comes back with that context already filled in.
 * JavaFinderResponseGenerator takes JavaElementLocalityContextV2 objects, either fresh or rebuilt
 * from ElementLookupCacheV2, scales the window and element rectangles by the monitor factor, and
 * wraps the marks in a ResponseV1. With cache updates on, CreateMarks clears the request's cache
 * entries before UpdateLookupId stores each element again, so the lookup ids in one response all
 * come from one refill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using CalbeFen.Win32;
using ZalsaNor.Model;
using WindowsAccessBridgeInterop;

namespace ZalsaNor.Finder.Java
{
    /// <summary>
    /// Holds one element and the three neighbours whose role and name CreateMarks copies into a
    /// mark; any of Previous, Next or Parent may be null, and is then left out of the mark.
    /// </summary>
    class JavaElementLocalityContextV2
    {
        public JavaNode Element { get; set; }
        public JavaNode Previous { get; set; }
        public JavaNode Next { get; set; }
        public JavaNode Parent { get; set; }

        public JavaElementLocalityContextV2(JavaNode source)
        {
            Next = source.Next;
            Previous = source.Previous;
            Parent = source.Parent;
            Element = source;
        }

        /// <summary>
        /// Rebuilds a context from a cached JavaElement2 and takes the neighbours it carries; a
        /// null source throws, which GetResponseFromCache catches.
        /// </summary>
        public JavaElementLocalityContextV2(JavaElement2 source)
        {
            Next = source.Next;
            Previous = source.Previous;
            Parent = source.Parent;
            Element = source.Element;
        }

    }



    public class JavaAccessibilityWalker
    {
        private readonly CancellationToken _cancellationToken;
        
        public JavaAccessibilityWalker(CancellationToken token)
        {
            _cancellationToken = token;
        }

        /// <summary>
        /// Searches the descendants of node, not node itself, depth first in child order, and
        /// returns the first node that matchFunc accepts, or null. Each node is built with Parent,
        /// Previous and Depth set, and previous.Next is linked as siblings are built, so the
        /// returned node has its context filled in. Example with children A, B, C where B matches:
        /// A is built and its subtree searched, then B is built with Previous A and A.Next set to
        /// B, then C is built only to set B.Next before the loop breaks and B is returned.
        /// </summary>
        public JavaNode WalkToMatch(JavaNode node, System.Func<JavaNode, bool> matchFunc)
        {

            var accessibleNodes = node.GetChildren();

            JavaNode javaNode = null;

            using (var enumerator = accessibleNodes.GetEnumerator())
            {
                // MoveNext runs at the end of each pass, so the first pass reads Current before
                // any MoveNext; items that come back null build no node.
                var moveNext = true;
                JavaNode previous = null;
                var found = false;

                while (moveNext)
                {
                    // Checked once per child visited, so a long walk stops with
                    // OperationCanceledException between children.
                    _cancellationToken.ThrowIfCancellationRequested();
                    var item = enumerator.Current;

                    if (item != null)
                    {
                        javaNode = new JavaNode(item) { Parent = node, Previous = previous, Depth = node.Depth + 1 };

                        if (previous != null)
                            previous.Next = javaNode;

                        // After a match, the loop goes one sibling further only so that the match
                        // gets its Next link, then stops.
                        if (found)
                        {
                            break;
                        }

                        if (matchFunc(javaNode))
                        {
                            found = true;
                        }
                        else
                        {
                            // A match deeper in the subtree returns at once, so later siblings at
                            // this level are never built and the nodes on the path down to it keep
                            // Next unset.
                            var match = WalkToMatch(javaNode, matchFunc);
                            if (match != null)
                                return match;
                        }

                        previous = javaNode;
                    }

                    moveNext = enumerator.MoveNext();
                }

                // Reached either by the break after Next is linked, or by running out of children
                // when the match is the last child, in which case its Next stays null.
                if (found)
                    return previous;
            }

            return null;
        } 
    }

    class JavaFinderResponseGenerator
    {
        private readonly double windowScaleFactor;
        public JavaFinderResponseGenerator(double windowScaleFactor)
        {
            this.windowScaleFactor = windowScaleFactor;
        }
        /// <summary>
        /// Gets the target window rectangle, scales it with the same rule as the marks, and builds
        /// one mark per context. Every mark gets the context count as its index, so three contexts
        /// each carry index "3". The window is scaled with the handle argument, while CreateMarks
        /// scales element rectangles with the handle parsed from request.wnd_handle.
        /// </summary>
        internal ResponseV1 GetResponse(IntPtr handle,
            IList<JavaElementLocalityContextV2> contexts, Request request, CancellationToken token = new CancellationToken(),
            bool updateElementInCache = true)
        {
            token.ThrowIfCancellationRequested();
            NativeMethods.RECT rect;
            int screenWidth, screenHeight;
            CommonUtil.GetTargetWindowSize(handle, out rect, out screenWidth, out screenHeight);

            ScaleRectForResponse(ref rect, handle);

            var marks = CreateMarks(contexts, request, contexts.Count.ToString(), token, updateElementInCache);
            return CreateResponse(request, rect, marks);
        }

        /// <summary>
        /// Rebuilds a response for one cached element only when the request marks the element as
        /// stable and carries a positive lookup_id; otherwise it returns null. updateElementInCache
        /// is false, so the cache is not cleared and the mark keeps request.lookup_id. A missing
        /// entry, a cached object that is not a JavaElement2, or a cancellation all throw inside
        /// the try and end as a logged error and null.
        /// </summary>
        internal ResponseV1 GetResponseFromCache(Request request, int handle, CancellationToken token = new CancellationToken())
        {
            if (request.is_element_stable && request.lookup_id > 0)
            {
                try
                {
                    var cachedElement = (JavaElement2)ElementLookupCacheV2.Instance
                    .GetElement(request.finder_request_id, request.lookup_id)?.getElement();

                    return GetResponse(new System.IntPtr(handle),new List<JavaElementLocalityContextV2>() {new JavaElementLocalityContextV2(cachedElement)},request,token,false);
                }
                catch (System.Exception exception)
                {
                    Logger.Log.Error(exception);
                    return null;
                }

            }
            return null;
        }

        /// <summary>
        /// With cache updates on and a finder_request_id present, stores the element under that id
        /// and uses the new lookup id; otherwise the mark echoes request.lookup_id.
        /// </summary>
        private void UpdateLookupId(Request request, bool updateElementInCache
            , JavaElementLocalityContextV2 ctx, MarksV1 marks)
        {
            if (updateElementInCache && request.finder_request_id != null)
            {
                marks.lookup_id = ElementLookupCacheV2.Instance
                    .AddOrUpdateElement(request.finder_request_id , new JavaElement2(ctx.Element));
            }
            else
                marks.lookup_id = request.lookup_id;
        }
        /// <summary>
        /// Above 1.4, on a window whose app does not scale properly, coordinates are multiplied by
        /// the monitor factor; in every other case they are divided by it. Example at 1.5: an app
        /// that scales properly maps X 300 to 200, and one that does not maps it to 450. At 1.25
        /// either kind maps 300 to 240. The casts to int truncate.
        /// </summary>
        private void ScaleRectForMarks(ref Rectangle rect, IntPtr hWnd)
        {
            float monitorScaleFactor = DisplayScalingObserver.Instance.GetScaleFactorFromHwnd(hWnd);
            bool isScalingNeededInCaseOfTransform = !CommonUtil.DoesAppScaleProperly(hWnd)
                && monitorScaleFactor > 1.4;
            if(!isScalingNeededInCaseOfTransform)
                monitorScaleFactor = 1 / monitorScaleFactor;
            rect.X = (int)(rect.Left * monitorScaleFactor);
            rect.Y = (int)(rect.Top * monitorScaleFactor);
            rect.Width = (int)(rect.Width * monitorScaleFactor);
            rect.Height = (int)(rect.Height * monitorScaleFactor);
        }

        /// <summary>
        /// Uses the same factor rule as ScaleRectForMarks, applied to the four edges of the window
        /// rectangle instead of to origin and size.
        /// </summary>
        private void ScaleRectForResponse(ref NativeMethods.RECT rect, IntPtr hWnd)
        {
            float monitorScaleFactor = DisplayScalingObserver.Instance.GetScaleFactorFromHwnd(hWnd);
            bool isScalingNeededInCaseOfTransform = !CommonUtil.DoesAppScaleProperly(hWnd)
                && monitorScaleFactor > 1.4;
            if (!isScalingNeededInCaseOfTransform)
                monitorScaleFactor = 1 / monitorScaleFactor;
            rect.Left = (int)(rect.Left * monitorScaleFactor);
            rect.Top = (int)(rect.Top * monitorScaleFactor);
            rect.Right = (int)(rect.Right * monitorScaleFactor);
            rect.Bottom = (int)(rect.Bottom * monitorScaleFactor);
        }

        private IList<MarksV1> CreateMarks(IList<JavaElementLocalityContextV2> contexts, Request request
            , string index, CancellationToken token = new CancellationToken(), bool updateElementInCache = true)
        {
            // Clearing first drops the ids left from an earlier response for the same finder
            // request before UpdateLookupId adds this set.
            if (updateElementInCache && request.finder_request_id != null)
                ElementLookupCacheV2.Instance.RemoveElement(request.finder_request_id, null);

            // A handle that does not parse leaves 0, and that zero handle is then used for
            // scaling.
            int.TryParse(request.wnd_handle, out int handle);
            // This factor is only logged; the rectangles themselves are scaled by
            // ScaleRectForMarks.
            double monitorScaleFactor = CommonUtil.GetMonitorScaleFactor(new(handle));
            Logger.Log.Info($"Monitor scaleFactor used for step {request.step} is {monitorScaleFactor}.");
            IList<MarksV1> marks = new List<MarksV1>();
            foreach (var ctx in contexts)
            {
                token.ThrowIfCancellationRequested();
                var el = ctx.Element;
                var rect = el.Properties.Rect;
                ScaleRectForMarks(ref rect, new IntPtr(handle));
                // Bottom and right are rebuilt from the scaled origin and size, so top 100 and
                // height 30 give rect_bottom 130. The element's type uses RoleEnUs while the
                // neighbours below use Role, both with spaces removed, so "push button" becomes
                // "pushbutton".
                var mark = new MarksV1
                {
                    automation_id = request.automation_id,
                    name = el.Properties.NameOrDescription,
                    accessibilityType = "java",
                    control_type_name = el.Properties.RoleEnUs?.Replace(" ", ""),
                    flow_id = request.flow_id,
                    help_text = el.Properties.Description,
                    step = request.step,
                    wnd_handle = request.wnd_handle,
                    request_initiator = request.request_initiator,
                    finder_request_id = request.finder_request_id,
                    index = index,
                    rect_bottom = rect.Top + rect.Height,
                    rect_left = rect.Left,
                    rect_right = rect.Left + rect.Width,
                    rect_top = rect.Top
                };

                if (ctx.Parent != null)
                {
                    mark.p_control_type = ctx.Parent.Properties.Role?.Replace(" ", "");
                    mark.p_name = ctx.Parent.Properties.NameOrDescription;
                }

                if (ctx.Next != null)
                {
                    mark.ns_control_type = ctx.Next.Properties.Role?.Replace(" ", "");
                    mark.ns_name = ctx.Next.Properties.NameOrDescription;
                }

                if (ctx.Previous != null)
                {
                    mark.ps_control_type = ctx.Previous.Properties.Role?.Replace(" ", "");
                    mark.ps_name = ctx.Previous.Properties.NameOrDescription;
                }
                UpdateLookupId(request, updateElementInCache, ctx, mark);

                marks.Add(mark);
            }
            return marks;
        }

        private ResponseV1 CreateResponse(Request request,NativeMethods.RECT rec,IList<MarksV1> marks)
        {
            // Status is set to 200 whenever a response is built; the root bounds are the scaled
            // window edges.
            var response = new ResponseV1
            {
                marksHierarchy = marks,
                step = request.step,
                wnd_handle = request.wnd_handle,
                processId = request.processId,
                finder_request_id = request.finder_request_id,
                flow_id = request.flow_id,
                status = 200,
                RootBottom = rec.Bottom,
                RootLeft = rec.Left,
                RootRight = rec.Right,
                RootTop = rec.Top
            };
            return response;
        }
    }
}
