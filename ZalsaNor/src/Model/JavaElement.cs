/*
 * Wraps a Java Access Bridge accessible context as an IUIElement, so Java UI elements can be read
 * through the same interface as other elements. Geometry and names come from the cached
 * AccessibleContextInfo, with right and bottom computed from x, y, width and height. GetMarks
 * builds name/value marks for the element. It then asks the bridge for the parent and for the
 * siblings just before and after the element, and appends marks for those it finds. Members that
 * the legacy pattern lacks return empty strings or throw NotSupportedException.
 */
using System;
using UIAutomationClient;
using WindowsAccessBridgeInterop;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using System.Collections.Generic;
using static ZalsaNor.Finder.Java.JavaNode;

namespace ZalsaNor.Model
{
    public class JavaElement : IUIElement
    {

        private int _vmid;
        private JavaObjectHandle _javaObjectHandle;
        private AccessibleContextInfo _elementCtx;
        private AccessBridgeFunctions _jabFunctions;
        private string _selector;
        private int _elementIndexInHierarchy;

        public JavaElement(AccessBridgeFunctions jabFunctions, int vmid, JavaObjectHandle javaObjectHandle, int index, string selector)
        {
            _vmid = vmid;
            _javaObjectHandle = javaObjectHandle;
            // The context is fetched once here and cached, so every later getter reports the
            // element's state as it was at construction.
            jabFunctions.GetAccessibleContextInfo(_vmid, _javaObjectHandle, out _elementCtx);
            _jabFunctions = jabFunctions;
            _elementIndexInHierarchy = index;
            _selector = selector;
        }

        /// <summary>
        /// Builds an element from contexts that were already fetched. The bridge functions, vmid
        /// and object handle stay unset, so only elements made by the first constructor can run
        /// GetMarks(walker, ...), which queries the bridge.
        /// </summary>
        public JavaElement(AccessibleContextInfo elementCtx, AccessibleContextInfo parentCtx, AccessibleContextInfo nextSiblingCtx, AccessibleContextInfo previousSiblingCtx)
        {
            _elementCtx = elementCtx;
            ParentCtx = parentCtx;
            NextSiblingCtx = nextSiblingCtx;
            PreviousSiblingCtx = previousSiblingCtx;
        }

        public int GetBottom()
        {
            return _elementCtx.y + _elementCtx.height;
        }

        /// <summary>
        /// Worked example: x=10, y=20, width=100, height=30 gives left 10, top 20, right 110,
        /// bottom 50.
        /// </summary>
        public tagRECT GetBoundingRectangle()
        {
            int right = _elementCtx.x + _elementCtx.width;
            int bottom = _elementCtx.y + _elementCtx.height;

            return new tagRECT()
            {
                left = _elementCtx.x,
                right = right,
                top = _elementCtx.y,
                bottom = bottom,
            };
        }

        public string GetCurrentClassName()
        {
            return string.Empty; // Unsupported property in Legacy Control Pattern
        }

        public string GetCurrentControlType()
        {
            return _elementCtx.role;
        }

        public string GetCurrentID()
        {
            return string.Empty; //Unsupported property in Legacy Control Pattern
        }

        public string GetCurrentLocalizedControlType()
        {
            return _elementCtx.role;
        }

        public string GetCurrentName()
        {
            // An element whose name is null or whitespace reports its description instead, and
            // GetNameOrDescription applies the same rule to parents and siblings.
            return string.IsNullOrWhiteSpace(_elementCtx.name) ? _elementCtx.description : _elementCtx.name;
        }

        public object getElement()
        {
            return this;
        }

        public int GetLeft()
        {
            return _elementCtx.x;
        }

        public IList<Marks> GetMarks(IUIAutomationTreeWalker walker, string[] cssSelector, IntPtr winHandle)
        {
            Log.Debug("Creating Marks for clicked element");
            string selector = cssSelector == null ? string.Empty : cssSelector.ToString();
            // The index mark is the hierarchy position passed to the constructor, the type marks
            // are always "0", and css_selector comes from the stored _selector.
            IList<Marks> marks = new List<Marks>()
            {
                HelperMethods.Add("index", _elementIndexInHierarchy.ToString()),
                HelperMethods.Add("control_type_name", GetCurrentControlType()),
                HelperMethods.Add("name", GetCurrentName()),
                HelperMethods.Add("help_text", _elementCtx.description),
                HelperMethods.Add("rect_top", GetTop().ToString()),
                HelperMethods.Add("rect_right", GetRight().ToString()),
                HelperMethods.Add("rect_bottom", GetBottom().ToString()),
                HelperMethods.Add("rect_left", GetLeft().ToString()),
                HelperMethods.Add("type", "0"),
                HelperMethods.Add("css_selector", _selector),
                HelperMethods.Add("accessibility_type", "java")
            };
            // The parent handle is resolved through the bridge from the stored handle and is
            // needed both for the parent marks and for both sibling lookups below.
            JavaObjectHandle parent = _jabFunctions.GetAccessibleParentFromContext(_vmid, _javaObjectHandle);
            _jabFunctions.GetAccessibleContextInfo(_vmid, parent, out AccessibleContextInfo parentctx);

            // Parent marks are added only when the bridge returned a context.
            if (parentctx != null)
            {
                string parentName = GetNameOrDescription(parentctx);
                Log.DebugFormat("parent name {0}: ", parentName);
                marks.Add(HelperMethods.Add("p_name", parentName));
                // Spaces are stripped from neighbour roles, so "push button" becomes "pushbutton",
                // while the element's own control_type_name keeps its spaces.
                marks.Add(HelperMethods.Add("p_control_type", parentctx.role?.Replace(" ", "")));
                marks.Add(HelperMethods.Add("p_type", "0"));
            }


            // Siblings are addressed by the element's indexInParent: for index 2 the next sibling
            // is child 3 and the previous is child 1. For index 0 the previous lookup asks for
            // child -1.
            AddSibling(_vmid, parent, _elementCtx.indexInParent + 1, (nextSibling) =>
            {
                {
                    string nsName = GetNameOrDescription(nextSibling);
                    Log.DebugFormat("next sibling name {0}: ", nsName);
                    marks.Add(HelperMethods.Add("ns_name", nsName));
                    marks.Add(HelperMethods.Add("ns_control_type", nextSibling.role?.Replace(" ", "")));
                    marks.Add(HelperMethods.Add("ns_type", "0"));
                }
            });

            AddSibling(_vmid, parent, _elementCtx.indexInParent - 1, (previousSibling) =>
            {
                {
                    string psName = GetNameOrDescription(previousSibling);
                    Log.DebugFormat("previous sibling name {0}: ", psName);
                    marks.Add(HelperMethods.Add("ps_name", psName));
                    marks.Add(HelperMethods.Add("ps_control_type", previousSibling.role?.Replace(" ", "")));
                    marks.Add(HelperMethods.Add("ps_type", "0"));
                }
            });

            // The parent handle is released only after both sibling lookups have used it;
            // releasing it earlier would hand a released handle to AddSibling.
            parent.Dispose();
            return marks;
        }

        /// <summary>
        /// Fetches the child at index under the parent. The callback runs only for a non-null
        /// handle with a positive value and a non-null context, and the sibling handle is disposed
        /// here once it has been read.
        /// </summary>
        private void AddSibling(int vmid, JavaObjectHandle parentHandle, int index, Action<AccessibleContextInfo> invoke)
        {
            JavaObjectHandle sibling = _jabFunctions.GetAccessibleChildFromContext(_vmid, parentHandle, index);
            if (sibling != null && sibling.Handle.Value > 0)
            {
                _jabFunctions.GetAccessibleContextInfo(_vmid, sibling, out var siblingCtx);
                if (siblingCtx != null)
                {
                    invoke(siblingCtx);
                }
                sibling.Dispose();
            }
        }

        /// <summary>
        /// Request-based marks and runtime ids are not available for Java elements, so callers must
        /// not use these two members on them.
        /// </summary>
        public MarksV1 GetMarks(Request request, double scaleFactor, double windowScaleFactor)
        {
            throw new NotSupportedException();
        }

        public int GetRight()
        {
            return _elementCtx.x + _elementCtx.width;
        }

        public Array GetRunTimeId()
        {
            throw new NotSupportedException();
        }

        public int GetTop()
        {
            return _elementCtx.y;
        }

        private string GetNameOrDescription(AccessibleContextInfo element)
        {
            return string.IsNullOrWhiteSpace(element.name) ? element.description : element.name;
        }

        public void CollectCVTrainingData(IntPtr hWnd, IUIAutomation automation, IList<Marks> marks, string imagePath, CalbeFen.Win32.NativeMethods.RECT rect, bool treeWalk = false)
        {
            //for cv training data collection
        }
        public string GetHelpText()
        {
            return string.Empty;
        }

        public AccessibleContextInfo ElementCtx
        {
            get { return _elementCtx; }
        }

        /// <summary>
        /// The three neighbour contexts are set only by the second constructor; on elements built
        /// by the first constructor they keep their default value.
        /// </summary>
        public AccessibleContextInfo ParentCtx
        {
            get; private set;
        }

        public AccessibleContextInfo PreviousSiblingCtx
        {
            get; private set;
        }

        public AccessibleContextInfo NextSiblingCtx
        {
            get; private set;
        }
    }
}
