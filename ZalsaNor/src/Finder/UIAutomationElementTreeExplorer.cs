/*
 * Takes a snapshot of the control-view tree under a window as a flat list of element, depth and
 * bounding rectangle, then hit-tests points against that list instead of querying the live tree.
 * BuildCache must run before ElementFromPointUsingTraversal; it appends without clearing, so
 * ClearCache is needed between builds to avoid stale duplicates. Rectangles are captured at build
 * time, so elements that move afterwards give stale hits. The static Instance offers one shared
 * explorer.
 */
using System;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;

namespace ZalsaNor.Finder
{
    /// <summary>
    /// One entry per visited node.
    /// </summary>
    internal class AutomationElementCached
    {
        public IUIAutomationElement element;
        public int depth;
        public tagRECT boundingRectangle;
    }

    public class UIAutomationElementTreeExplorer
    {
        IUIAutomationTreeWalker _walker = AutomationUtil.GetAutomation().ControlViewWalker;

        private List<AutomationElementCached> treeElementsCache = new List<AutomationElementCached>();

        public void BuildCache(IntPtr hWnd)
        {
            IUIAutomationElement el = AutomationUtil.GetAutomation().ElementFromHandle(hWnd);
            AutomationUtil.SetAutomationRootElement(el, hWnd);
            TraverseTreeAndCache(AutomationUtil.GetAutomationRootElement());
            Logger.Log.DebugFormat("Cached elements {0}", treeElementsCache.Count);
        }

        /// <summary>
        /// Preorder, depth-first. If reading a node's rectangle throws, the node and its subtree
        /// are skipped; if stepping to a sibling throws, the remaining siblings at that level are
        /// skipped. Nodes already added stay.
        /// </summary>
        private void TraverseTreeAndCache(IUIAutomationElement rootElement, int depth = 0)
        {
            try
            {
                treeElementsCache.Add(new AutomationElementCached()
                {
                    element = rootElement,
                    depth = depth,
                    boundingRectangle = rootElement.CurrentBoundingRectangle
                });
                var child = _walker.GetFirstChildElement(rootElement);
                while (child != null)
                {
                    TraverseTreeAndCache(child, depth + 1);
                    child = _walker.GetNextSiblingElement(child);
                }                
            }
            catch (Exception ex)
            {
            }         
        }

        public IUIAutomationElement ElementFromPointUsingTraversal(tagPOINT point)
        {
            IUIAutomationElement deepestElement = null;
            int deepest = -1;
            // Picks the deepest rectangle containing the point; with a strict comparison, among
            // equal depths the first in preorder wins.
            foreach (var ele in treeElementsCache)
            {
                try
                {
                    var node = ele.boundingRectangle;
                    if (IsPointWithinRectangle(point, node))
                    {
                        if (ele.depth > deepest)
                        {
                            deepestElement = ele.element;
                            deepest = ele.depth;
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
            return deepestElement;
        }

        /// <summary>
        /// Edges are inclusive, so for a rectangle from left 0 to right 100, x = 100 is inside.
        /// </summary>
        private bool IsPointWithinRectangle(tagPOINT point, tagRECT rectangle)
        {
            return point.x>=rectangle.left
                   && point.x<=rectangle.right
                   && point.y >= rectangle.top &&
                   point.y <= rectangle.bottom;
        }


        public void ClearCache()
        {
            treeElementsCache.Clear();
        }

        public static UIAutomationElementTreeExplorer Instance = new UIAutomationElementTreeExplorer();

    }
}
