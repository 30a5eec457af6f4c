/*
 * Adapts a prebuilt JavaNode to the IUIElement interface. Rectangle, role, name and description
 * are read from the node's Properties, and parent and sibling data come from the node's links.
 * GetMarks combines these into a list of key-value marks, adding three entries for each neighbour
 * that exists. The wrapped node is the only state, and every getter reads it through Element. The
 * V1 marks overload and GetRunTimeId throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Java;
using static ZalsaNor.Finder.Java.JavaNode;

namespace ZalsaNor.Model
{
    /// <summary>
    /// Java element backed by a prebuilt JavaNode tree, so parent and siblings come from the node
    /// rather than from bridge calls.
    /// </summary>
    public class JavaElement2 : IUIElement
    {
        private JavaNode _javaNode;
        private string _selector;
        private int _elementIndexInHierarchy;

        /// <summary>
        /// _selector and _elementIndexInHierarchy are never set, so the marks always carry a null
        /// selector and index 0.
        /// </summary>
        public JavaElement2(JavaNode javaNode)
        {
            // The node is stored as given. A null node would make every getter throw
            // NullReferenceException at Element.Properties.
            _javaNode = javaNode;
        }

        public int GetBottom()
        {
            // Edges are computed from the node's Rect as Top plus Height and Left plus Width. A
            // rect at top 10 with height 20 gives a bottom of 30.
            return Element.Properties.Rect.Top + Element.Properties.Rect.Height;
        }

        public tagRECT GetBoundingRectangle()
        {
            // Right and bottom come from GetRight and GetBottom, so the rectangle uses the same
            // edge arithmetic as the single-edge getters.
            int right = GetRight();
            int bottom = GetBottom();

            return new tagRECT()
            {
                left = GetLeft(),
                right = right,
                top = GetTop(),
                bottom = bottom,
            };
        }

        public string GetCurrentClassName()
        {
            return string.Empty; // Unsupported property in Legacy Control Pattern
        }

        public string GetCurrentControlType()
        {
            return Element.Properties.Role;
        }

        public string GetCurrentID()
        {
            return string.Empty; //Unsupported property in Legacy Control Pattern
        }

        public string GetCurrentLocalizedControlType()
        {
            // No separate localized value exists here, so this returns the raw role string from
            // Properties.
            return GetCurrentControlType();
        }

        public string GetCurrentName()
        {
            // A null, empty or whitespace name falls back to the description, which may itself be
            // null.
            return GetNameOrDescription(this.Element);
        }

        public object getElement()
        {
            return this;
        }

        public int GetLeft()
        {
            return Element.Properties.Rect.Left;
        }

        /// <summary>
        /// Same mark keys as JavaElement except that accessibility_type is not added. Neighbour
        /// marks appear only when the node links exist.
        /// </summary>
        public IList<Marks> GetMarks(IUIAutomationTreeWalker walker, string[] cssSelector, IntPtr winHandle)
        {
            Log.Debug("Creating Marks for clicked element");
            // The list starts with ten fixed marks. With a parent, a next sibling and a previous
            // sibling it grows to nineteen.
            IList<Marks> marks = new List<Marks>()
            {
                HelperMethods.Add("index", _elementIndexInHierarchy.ToString()),
                HelperMethods.Add("control_type_name", GetCurrentControlType()),
                HelperMethods.Add("name", GetCurrentName()),
                HelperMethods.Add("help_text", Element.Properties.Description),
                HelperMethods.Add("rect_top", GetTop().ToString()),
                HelperMethods.Add("rect_right", GetRight().ToString()),
                HelperMethods.Add("rect_bottom", GetBottom().ToString()),
                HelperMethods.Add("rect_left", GetLeft().ToString()),
                HelperMethods.Add("type", "0"),
                HelperMethods.Add("css_selector", _selector)
            };

            if (Parent != null)
            {   
                string parentName = GetNameOrDescription(this.Parent);
                Log.DebugFormat("parent name {0}: ", parentName);
                marks.Add(HelperMethods.Add("p_name", parentName));
                // Spaces are stripped only from neighbour roles, so "push button" becomes
                // "pushbutton" here while control_type_name keeps the space. A null role gives a
                // null value.
                marks.Add(HelperMethods.Add("p_control_type", this.Parent.Properties.Role?.Replace(" ", "")));
                marks.Add(HelperMethods.Add("p_type", "0"));
            }

            // Each neighbour block is checked on its own, so a first child can still get
            // next-sibling marks without previous-sibling ones.
            if (Next != null)
            {
                string nsName = GetNameOrDescription(this.Next);
                Log.DebugFormat("next sibling name {0}: ", nsName);
                marks.Add(HelperMethods.Add("ns_name", nsName));
                marks.Add(HelperMethods.Add("ns_control_type", this.Next.Properties.Role?.Replace(" ", "")));
                marks.Add(HelperMethods.Add("ns_type", "0"));
            }

            if (Previous != null)
            {
                string psName = GetNameOrDescription(this.Previous);
                Log.DebugFormat("previous sibling name {0}: ", psName);
                marks.Add(HelperMethods.Add("ps_name", psName));
                marks.Add(HelperMethods.Add("ps_control_type", this.Previous.Properties.Role?.Replace(" ", "")));
                marks.Add(HelperMethods.Add("ps_type", "0"));
            }
            return marks;
        }

        /// <summary>
        /// Only the list form of marks is produced for nodes from the prebuilt tree.
        /// </summary>
        public MarksV1 GetMarks(Request request, double scaleFactor, double windowScaleFactor)
        {
            throw new NotSupportedException();
        }

        public int GetRight()
        {
            // Left plus Width, so a rect at left 5 with width 40 gives a right edge of 45.
            return this.Element.Properties.Rect.Left + this.Element.Properties.Rect.Width;
        }

        public Array GetRunTimeId()
        {
            throw new NotSupportedException();
        }

        public int GetTop()
        {
            return Element.Properties.Rect.Top;
        }

        private string GetNameOrDescription(JavaNode node)
        {
            return string.IsNullOrWhiteSpace(node.Properties.Name) ? node.Properties.Description : node.Properties.Name;
        }

        /// <summary>
        /// Intentionally empty, so calling it has no effect for Java nodes.
        /// </summary>
        public void CollectCVTrainingData(IntPtr hWnd, IUIAutomation automation, IList<Marks> marks, string imagePath, CalbeFen.Win32.NativeMethods.RECT rect, bool treeWalk = false)
        {
            //for cv training data collection
        }
        public string GetHelpText()
        {
            // Returns empty even though the node's description is reported as help_text in
            // GetMarks.
            return string.Empty;
        }

        public JavaNode Element
        {
            get { return _javaNode; }
        }

        public JavaNode Parent
        {
            // Parent, Previous and Next read the node's links on each call, so they reflect
            // whatever the node holds at that moment.
            get { return Element.Parent; }
        }

        public JavaNode Previous
        {
            get { return Element.Previous; }
        }

        public JavaNode Next
        {
            get { return Element.Next; }
        }
    }
}
