/*
 * Wraps one UI Automation element and answers queries about it by reading its Current properties
 * live on each call. GetMarks turns the element into a list of attribute/value marks. When the
 * tree walker finds a parent, a next sibling or a previous sibling, their marks are appended too,
 * and sibling positions come from the ExtensionMethods helper. The CV training section collects
 * bounding boxes named through a control-type map. It either walks the whole window tree or
 * gathers all on-screen elements of the picked element's control type. The boxes are written with
 * a base64 image as one JSON line to standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

using UIAutomationClient;

using CalbeFen.Contract;
using CalbeFen.Contract.CVTrainingData;
using CalbeFen.Helper;
using CalbeFen.Mapper;

using static CalbeFen.Win32.NativeMethods;

using AllCategories = CalbeFen.Contract.CVTrainingData.AllCategories;

namespace CalbeFen
{
    /// <summary>
    /// UIAutomationElement is a class which implements the IUIElement interface for 
    /// the member methods used by the BundleResolver in generating Marks information.
    /// </summary>
    /// 

    public class UIAutomationElement : IUIElement
    {
        /// <summary>
        /// Set only by the constructor; each getter reads live Current properties from it, so
        /// results reflect the element's state at call time.
        /// </summary>
        private IUIAutomationElement element = null;

        public UIAutomationElement(IUIAutomationElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// Gets the bottom co-ordinate of the active UIA Element.
        /// </summary>
        /// <returns>The bottom value.</returns>
        public int GetBottom()
        {
            return element.CurrentBoundingRectangle.bottom;
        }

        /// <summary>
        /// Gets the current class name of the active UIA Element.
        /// </summary>
        /// <returns>The class name of the element.</returns>
        public string GetCurrentClassName()
        {
            return element.CurrentClassName;
        }

        /// <summary>
        /// Gets the current control type of the active UIA Element.
        /// </summary>
        /// <returns>The control type of the element.</returns>
        public string GetCurrentControlType()
        {
            // The control type id as decimal text, e.g. 50000 for a button.
            return element.CurrentControlType.ToString();
        }

        /// <summary>
        /// Gets the  ID of the current active UIA Element.
        /// </summary>
        /// <returns>The string  ID of the current element.</returns>
        public string GetCurrentID()
        {
            return element.CurrentAutomationId;
        }

        /// <summary>
        /// Gets the current name of the active UIA Element.
        /// </summary>
        /// <returns>The string name of the element.</returns>
        public string GetCurrentName()
        {
            return element.CurrentName;
        }

        /// <summary>
        /// Gets the left most point of the active UIA Element.
        /// </summary>
        /// <returns>int value of element start point</returns>
        public int GetLeft()
        {
            return element.CurrentBoundingRectangle.left;
        }

        /// <summary>
        /// Gets the marks info of the UIA active Element.
        /// </summary>
        /// <param name="walker">automation tree walker pattern.</param>
        /// <param name="cssSelector">Css selector data of the element.</param>
        /// <param name="winHandle">window handle</param>
        /// <returns>Marks list of the element.</returns>
        public IList<Marks> GetMarks(IUIAutomationTreeWalker walker, string[] cssSelector, IntPtr winHandle)
        {
            Logger.Log.Debug("Creating Marks for clicked element");


            // GetRuntimeId returns an array of ints; each entry is turned into text so the entries
            // can be joined below.
            string[] runtime_id_list = element.GetRuntimeId().OfType<object>().Select(o => o.ToString()).ToArray();


            string value_pattern = CommonUtil.GetPatternValue(element, UIA_PropertyIds.UIA_ValueValuePropertyId);
            // The selectors are kept as a JSON array of strings, e.g. ["#a","b > c"].
            string css_selector = cssSelector == null ? string.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(cssSelector);
            string window_title_prop = CommonUtil.GetWindowTitle(winHandle);

            foreach (string runId in runtime_id_list)
            {
                Logger.Log.DebugFormat("RuntimeID - " + runId);
            }

            // Example: ids 42, 1234 and 5 become [42,1234,5]; an empty id array gives [].
            string runtime_id = string.Join(",", runtime_id_list);
            runtime_id = "[" + runtime_id + "]";
            Logger.Log.DebugFormat("RuntimeID - " + runtime_id);

            // Mark order is fixed: the element's own properties come first, then the p_, ns_ and
            // ps_ groups, each only when found. UIA reports flags as ints with 1 meaning true, so
            // they are written as True or False.
            List<Marks> marks = new List<Marks>() { HelperMethods.Add("index", element.GetElementIndexRelativeToSiblingsOnLeft(walker).ToString()),
                                                    HelperMethods.Add("automation_id", element.CurrentAutomationId),
                                                    HelperMethods.Add("control_type_name", element.CurrentLocalizedControlType),
                                                    HelperMethods.Add("class_name", element.CurrentClassName),
                                                    HelperMethods.Add("name", element.CurrentName),
                                                    HelperMethods.Add("framework_id", element.CurrentFrameworkId),
                                                    HelperMethods.Add("help_text", element.CurrentHelpText),
                                                    HelperMethods.Add("rect_top", element.CurrentBoundingRectangle.top.ToString()),
                                                    HelperMethods.Add("rect_right", element.CurrentBoundingRectangle.right.ToString()),
                                                    HelperMethods.Add("rect_bottom", element.CurrentBoundingRectangle.bottom.ToString()),
                                                    HelperMethods.Add("rect_left", element.CurrentBoundingRectangle.left.ToString()),
                                                    HelperMethods.Add("aria_role", element.CurrentAriaRole),
                                                    HelperMethods.Add("type", element.CurrentControlType.ToString()),
                                                    HelperMethods.Add("is_enabled", Convert.ToString(element.CurrentIsEnabled == 1)),
                                                    HelperMethods.Add("is_offscreen", Convert.ToString(element.CurrentIsOffscreen == 1)),
                                                    HelperMethods.Add("value_pattern", value_pattern),
                                                    HelperMethods.Add("runtime_id", runtime_id),
                                                    HelperMethods.Add("traversal_path", ElementTraversalPathExtractor.GetPath(element)),
                                                    HelperMethods.Add("automatic_css_selector", css_selector),
                                                    HelperMethods.Add("accessibility_type", "uiautomation"),
                                                    HelperMethods.Add("find_first_traversal_path", ElementTraversalPathExtractor.GetFindFirstTraversalPath(element)),
                                                    HelperMethods.Add("window_title", window_title_prop)};

            // Same list object, not a copy, so the appends below also grow marks.
            IList<Marks> marksFirstLevel = marks;

            // A null parent, as at the tree root, skips all p_ marks.
            IUIAutomationElement parentElement = walker.GetParentElement(element);
            if (parentElement != null)
            {
                Logger.Log.DebugFormat("parent name {0}: ", parentElement.CurrentName);
                marksFirstLevel.Add(HelperMethods.Add("p_name", parentElement.CurrentName));
                marksFirstLevel.Add(HelperMethods.Add("p_automation_id", parentElement.CurrentAutomationId));
                marksFirstLevel.Add(HelperMethods.Add("p_control_type", parentElement.CurrentLocalizedControlType));
                marksFirstLevel.Add(HelperMethods.Add("p_type", parentElement.CurrentControlType.ToString()));
                // p_index calls the same index helper on the parent, which fetches the
                // grandparent's children through a fresh FindAll.
                marksFirstLevel.Add(HelperMethods.Add("p_index", parentElement.GetElementIndexRelativeToSiblingsOnLeft(walker).ToString()));
            }

            IUIAutomationElement nextSiblingElement = walker.GetNextSiblingElement(element);
            if (nextSiblingElement != null)
            {
                Logger.Log.DebugFormat("next sibling name {0}: ", nextSiblingElement.CurrentName);
                marksFirstLevel.Add(HelperMethods.Add("ns_name", nextSiblingElement.CurrentName));
                marksFirstLevel.Add(HelperMethods.Add("ns_automation_id", nextSiblingElement.CurrentAutomationId));
                marksFirstLevel.Add(HelperMethods.Add("ns_control_type", nextSiblingElement.CurrentLocalizedControlType));
                marksFirstLevel.Add(HelperMethods.Add("ns_type", nextSiblingElement.CurrentControlType.ToString()));
            }

            IUIAutomationElement previousSiblingElement = walker.GetPreviousSiblingElement(element);
            // Also skipped when the walker hands back the very same object as element.
            if (previousSiblingElement != null && previousSiblingElement != element)
            {
                Logger.Log.DebugFormat("previous sibling name {0}: ", previousSiblingElement.CurrentName);
                marksFirstLevel.Add(HelperMethods.Add("ps_name", previousSiblingElement.CurrentName));
                marksFirstLevel.Add(HelperMethods.Add("ps_automation_id", previousSiblingElement.CurrentAutomationId));
                marksFirstLevel.Add(HelperMethods.Add("ps_control_type", previousSiblingElement.CurrentLocalizedControlType));
                marksFirstLevel.Add(HelperMethods.Add("ps_type", previousSiblingElement.CurrentControlType.ToString()));
            }

            return marksFirstLevel;
        }

        /// <summary>
        /// Gets the right most point of the active UIA Element.
        /// </summary>
        /// <returns>int value of element end point</returns>
        public int GetRight()
        {
            return element.CurrentBoundingRectangle.right;
        }

        /// <summary>
        /// Gets the top most point of the active UIA Element.
        /// </summary>
        /// <returns>int value of element top point</returns>
        public int GetTop()
        {
            return element.CurrentBoundingRectangle.top;
        }

        /// <summary>
        /// Gets the element raw memory address.
        /// </summary>
        /// <returns>The element.</returns>
        public object getElement()
        {
            return element;
        }

        /// <summary>
        /// Gets the current localized control type.
        /// </summary>
        /// <returns>The localized control type.</returns>
        public string GetCurrentLocalizedControlType()
        {
            return element.CurrentLocalizedControlType;
        }

        /// <summary>
        /// Gets the current UIA element runtime id.
        /// </summary>
        /// <returns>The runtimeid.</returns>
        public Array GetRunTimeId()
        {
            // The raw runtime id array, unlike the bracketed string GetMarks builds.
            return element.GetRuntimeId();
        }

        /// <summary>
        /// Gets the current UIA element bounding rectangle.
        /// </summary>
        /// <returns>The bounding rectangle.</returns>
        public tagRECT GetBoundingRectangle()
        {
            return element.CurrentBoundingRectangle;
        }

        /// <summary>
        /// This explicit interface overload always returns null for this element type; marks come
        /// from the public walker-based GetMarks.
        /// </summary>
        MarksV1 IUIElement.GetMarks(Request request, double scaleFactor, double windowScaleFactor)
        {
            return null;
        }

        #region CV Training Data
        /// <summary>
        /// With treeWalk, it walks the window's full control view tree on the calling thread, with
        /// boxes relative to the window's top-left corner. Otherwise it gathers all on-screen
        /// descendants that share the picked element's control type and writes them from a
        /// background task. In that case the boxes stay in screen coordinates.
        /// </summary>
        public void CollectCVTrainingData(IntPtr hWnd, IUIAutomation automation, IList<Marks> marks, string imagePath,
            Win32.NativeMethods.RECT rect, bool treeWalk = false)
        {
            if (treeWalk)
            {

                IList<AllCategories> allCategories = new List<AllCategories>();
                IUIAutomationElement appElement = automation.ElementFromHandle(hWnd);

                TraverseTree(automation.ControlViewWalker, appElement, allCategories, appElement.CurrentBoundingRectangle.left, appElement.CurrentBoundingRectangle.top);
                CreateAndFlushTrainingInfo(allCategories, imagePath);
            }
            else
            {
                // Precondition: marks holds a type entry with an integer control type id, as
                // GetMarks provides; First throws when the entry is absent and int.Parse throws on
                // non-numeric text.
                int controlType = int.Parse(marks.First(m => m.attribute.Equals("type")).value);
                // The search and the rectangle cache are filled on the caller's thread before the
                // task starts.
                IUIAutomationElementArray elements = BuildCache(automation, hWnd, controlType);

                //Task scheduled to avoid blocking the mouse event.
                Task.Run(() =>
                {
                    // Errors inside the task, including a failed image read, are only logged,
                    // because the caller has already returned.
                    try
                    {
                        IList<AllCategories> allCategories = CreateCategoryInfo(imagePath, elements);
                        CreateAndFlushTrainingInfo(allCategories, imagePath);
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error(e);
                    }
                });
            }
        }

        /// <summary>
        /// Finds all descendants of the window's element that match both the control type and
        /// IsOffscreen false. Control type and bounding rectangle are fetched into the cache in the
        /// same request.
        /// </summary>
        private static IUIAutomationElementArray BuildCache(IUIAutomation automation, IntPtr handle, int controlType)
        {
            var conditions = new IUIAutomationCondition[]
            {
                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, controlType),
                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsOffscreenPropertyId, false)
            };
            IUIAutomationCacheRequest cacheRequest = automation.CreateCacheRequest();
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
            cacheRequest.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
            IUIAutomationElement appElement = automation.ElementFromHandle(handle);
            return appElement.FindAllBuildCache(TreeScope.TreeScope_Descendants,
                automation.CreateAndConditionFromArray(conditions), cacheRequest);
        }

        private IList<AllCategories> CreateCategoryInfo(string imagePath, IUIAutomationElementArray elements)
        {
            IList<AllCategories> allCategories = new List<AllCategories>();
            for (var i = 0; i < elements.Length; i++)
            {
                AllCategories category = new AllCategories();
                IUIAutomationElement element = elements.GetElement(i);
                // Cached screen coordinates are used as is, e.g. left 100 and right 250 give xmin
                // 100 and width 150.
                BoundingBox bndbox = new BoundingBox
                {
                    xmin = element.CachedBoundingRectangle.left.ToString(),
                    ymin = element.CachedBoundingRectangle.top.ToString(),
                    width = (element.CachedBoundingRectangle.right - element.CachedBoundingRectangle.left).ToString(),
                    height = (element.CachedBoundingRectangle.bottom - element.CachedBoundingRectangle.top).ToString()
                };
                category.bndbox = bndbox;
                // The control type here is read live rather than from the cache; the name comes
                // from UIAControlTypeMap keyed by that id.
                category.name = UIAControlTypeMap.UIAMap[element.CurrentControlType];
                allCategories.Add(category);
            }

            return allCategories;
        }

        /// <summary>
        /// Reads the whole image file and base64-encodes it, so a missing imagePath throws here.
        /// The output is one compact JSON line tagged CV_TRAINING_DATA, written to standard output
        /// and flushed.
        /// </summary>
        private static void CreateAndFlushTrainingInfo(IList<AllCategories> allCategories, string imagePath)
        {
            CVTrainingInfo cvTrainingInfo = new CVTrainingInfo
            {
                all_categories_info = allCategories,
                app_type = "UIA_" + CommonUtil.ProcessName,
                base64encoded_image = Convert.ToBase64String(File.ReadAllBytes(imagePath)),
                ent_id = "",
                desktop_picker_result = "CV_TRAINING_DATA"
            };
            string trainingInfo = Newtonsoft.Json.JsonConvert.SerializeObject(cvTrainingInfo, Newtonsoft.Json.Formatting.None);
            Console.WriteLine(trainingInfo);
            Console.Out.Flush();
        }

        /// <summary>
        /// Depth-first recursion over each child and its later siblings. Offscreen elements are
        /// left out, but their descendants are still visited. Example: window left 200 and child
        /// left 260 give xmin 60.
        /// </summary>
        private static void TraverseTree(IUIAutomationTreeWalker walker, IUIAutomationElement element, IList<AllCategories> allCategories, int leftOffSet, int topOffSet)
        {
            for (IUIAutomationElement childElement = walker.GetFirstChildElement(element); !(childElement is null); childElement = walker.GetNextSiblingElement(childElement))
            {
                tagRECT rectangle = childElement.CurrentBoundingRectangle;
                if (childElement.CurrentIsOffscreen == 0)
                {
                    AllCategories category = new AllCategories();
                    BoundingBox bndbox = new BoundingBox
                    {
                        xmin = (rectangle.left - leftOffSet).ToString(),
                        ymin = (rectangle.top - topOffSet).ToString(),
                        width = (rectangle.right - rectangle.left).ToString(),
                        height = (rectangle.bottom - rectangle.top).ToString()
                    };
                    category.bndbox = bndbox;
                    category.name = UIAControlTypeMap.UIAMap[childElement.CurrentControlType];
                    allCategories.Add(category);
                }
                TraverseTree(walker, childElement, allCategories, leftOffSet, topOffSet);
            }
        }
        #endregion

        /// <summary>
        /// Always empty; GetMarks reads the help text separately through CurrentHelpText.
        /// </summary>
        public string GetHelpText()
        {
            return string.Empty;
        }
    }
}
