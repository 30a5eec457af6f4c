/*
 * Adapts a ZalveliaSAPWrapper to IUIElement, answering identity and geometry queries from values
 * already stored on the wrapper rather than from the live GuiComponent. The GetMarks overload that
 * takes a Request is the exception: it reads the live component's position, or for type 122 has a
 * shell child component write the position into the wrapper, and scales the rectangle. If that
 * rectangle is all zero or any step throws, it removes the element's id and name from
 * SapFinderSmartCache and returns an empty MarksV1. The other GetMarks and GetMarksV1 build
 * unscaled marks from the stored values alone.
 */
using System;
using System.Collections.Generic; 
using System.Linq;
using Microsoft.Win32;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using CalbeFen.Win32;
using ZalsaNor.Finder;
using sapfewse;

namespace ZalsaNor
{
    /// <summary>
    /// IUIElement view over an ZalveliaSAPWrapper, serving cached values so most calls avoid COM
    /// round trips.
    /// </summary>
    public class SAPElement : IUIElement
    {
        /// <summary>
        /// Set once by the constructor; every getter reads through it.
        /// </summary>
        ZalveliaSAPWrapper element = null;

        public SAPElement(ZalveliaSAPWrapper element)
        {
            this.element = element;
        }
        /// <summary>
        /// Derived rather than stored: screenTop plus height, so screenTop 100 and height 20 give
        /// 120.
        /// </summary>
        public int GetBottom()
        {
            return element.getBottom();
        }

        /// <summary>
        /// Class name and control type both come from typeName, so the two calls always return the
        /// same string.
        /// </summary>
        public string GetCurrentClassName()
        {
            return element.typeName;
        }

        public string GetCurrentControlType()
        {
            return element.typeName;
        }

        public string GetCurrentID()
        {
            return element.id;
        }

        public string GetCurrentName()
        {
            return element.name;
        }

        public int GetLeft()
        {
            return element.screenLeft;
        }

        /// <summary>
        /// Unlike the other mark builders, this one reads the position fresh and divides it by both
        /// scale factors, so the rectangle is in the caller's scaled space rather than raw SAP
        /// screen pixels.
        /// </summary>
        public MarksV1 GetMarks(Request request , double scaleFactor , double  windowScaleFactor)
        {
            try
            {
                Log.Debug("Creating Marks for clicked SAP element");
                GuiComponent sapElement = element.getSAPElement();
                var coordinates = CalculateRectangleCoordinates(request, sapElement, scaleFactor, windowScaleFactor);
                int finalWndRectTop = coordinates.finalWndRectTop;
                int finalWndRectRight = coordinates.finalWndRectRight;
                int finalWndRectBottom = coordinates.finalWndRectBottom;
                int finalWndRectLeft = coordinates.finalWndRectLeft;
                string tempHelpText = coordinates.tempHelpText;
                MarksV1 elementMark = new MarksV1
                {
                    index = element.id,
                    automation_id = element.id,
                    control_type_name = element.typeName,
                    name = element.name,
                    framework_id = element.relativeId,
                    help_text = tempHelpText,
                    rect_top = finalWndRectTop,
                    rect_right = finalWndRectRight,
                    rect_bottom = finalWndRectBottom,
                    rect_left = finalWndRectLeft,
                    p_name = element.p_name,
                    type = element.type.ToString(),
                    p_automation_id = element.p_id,
                    p_control_type = element.p_typeName,
                    p_type = element.p_type.ToString(),
                    class_name = element.typeName,
                    active_window = element.activeWindowName
                };
                
                // A rectangle of all zeros is taken as a failed lookup: the entries cached under
                // both id and name are dropped so the next search does not return this element
                // again, and an empty mark is returned instead of one at the origin.
                if (elementMark.rect_bottom == 0 && elementMark.rect_left == 0 && elementMark.rect_top == 0 && elementMark.rect_right == 0)
                {
                    SapFinderSmartCache.Instance.InvalidateCachedElements(element.id);
                    SapFinderSmartCache.Instance.InvalidateCachedElements(element.name);
                    return new MarksV1();
                }
                return elementMark;
            }
            catch (Exception)
            {
                // Any exception, such as a failed COM read or cast, ends the same way as the
                // all-zero rectangle above.
                SapFinderSmartCache.Instance.InvalidateCachedElements(element.id);
                SapFinderSmartCache.Instance.InvalidateCachedElements(element.name);
                return new MarksV1();
            }
            
        }

        /// <summary>
        /// Returns top, right, bottom and left already scaled, plus the help text, which is taken
        /// from the wrapper for type 122 and from the live Text property for other types.
        /// </summary>
        private (int finalWndRectTop, int finalWndRectRight, int finalWndRectBottom, int finalWndRectLeft, string tempHelpText) 
        CalculateRectangleCoordinates(Request request, GuiComponent component, double scaleFactor, double windowScaleFactor)
        {
            int guiInnerTop, guiInnerLeft, guiInnerWidth, guiInnerHeight;
            string rawHelpText = "";

            // For type 122 the position comes from the part of the shell named by the request's
            // automation id, not from the element itself.
            if (element.type == 122)
            {

                // For an id of "a/b/c" the last segment is "c". A null automation_id throws here,
                // and GetMarks catches it.
                string automationId = request.automation_id;
                string[] idParts = automationId.Split('/');
                string lastPartId = idParts[idParts.Length - 1];

                //remove last element of array and assign it to idParts
                idParts = idParts.Take(idParts.Count() - 1).ToArray();
                string secondLastPartId = string.Join("/", idParts);

                // The wrapper's element must be a GuiShell; any other component makes this cast
                // throw into GetMarks' catch.
                GuiShell hostShellComponent = (GuiShell)element.getSAPElement();
                SAPGuiShellFactory guiFactory = new SAPGuiShellFactory();
                SAPGuiShellComponent parentShell = guiFactory.GetShellChildComponent(hostShellComponent);

                // The lines after this read the position back from the wrapper's fields, so the
                // result is whatever this call leaves in the wrapper.
                parentShell.GetCoordinates(element, lastPartId);
                guiInnerTop = element.screenTop;
                guiInnerLeft = element.screenLeft;
                guiInnerWidth = element.width;
                guiInnerHeight = element.height;
                rawHelpText = element.helpText;
            }
            else
            {
                // Other types read their position live through COM and unbox it to int; a null
                // Text makes ToString throw, which GetMarks catches.
                guiInnerTop = (int)PlayerUtil.GetProperty(component, "ScreenTop", null);
                guiInnerLeft = (int)PlayerUtil.GetProperty(component, "ScreenLeft", null);
                guiInnerWidth = (int)PlayerUtil.GetProperty(component, "Width", null);
                guiInnerHeight = (int)PlayerUtil.GetProperty(component, "Height", null);
                rawHelpText = PlayerUtil.GetProperty(component, "Text", null).ToString();
            }

            // Each edge is divided by scaleFactor and then windowScaleFactor, and the int cast
            // truncates toward zero. With scaleFactor 1.5 and windowScaleFactor 1.0, ScreenTop 300
            // gives top 200, and ScreenLeft 150 with Width 75 gives right (150 + 75) / 1.5 = 150.
            int finalWndRectTop = (int)(guiInnerTop / scaleFactor / windowScaleFactor);
            int finalWndRectRight = (int)((guiInnerLeft + guiInnerWidth) / scaleFactor / windowScaleFactor);
            int finalWndRectBottom = (int)((guiInnerTop + guiInnerHeight) / scaleFactor / windowScaleFactor);
            int finalWndRectLeft = (int)(guiInnerLeft / scaleFactor / windowScaleFactor);

            return (finalWndRectTop, finalWndRectRight, finalWndRectBottom, finalWndRectLeft, rawHelpText);
        }

        /// <summary>
        /// Builds the mark list from stored wrapper values, unscaled and all as strings. runtime_id
        /// repeats the element id, and accessibility_type is always "sapgui".
        /// </summary>
        public IList<Marks> GetMarks(IUIAutomationTreeWalker walker, string[] cssSelector, IntPtr winHandle)
        {
            Log.Debug("Creating Marks for SAP element");
            // The selectors are kept as a JSON array of strings, e.g. ["#a","b > c"].
            string selector = cssSelector != null ? Newtonsoft.Json.JsonConvert.SerializeObject(cssSelector) : string.Empty;
            // The window title comes from the handle passed in, while active_window comes from the
            // value stored on the wrapper, so the two can differ.
            string windowTitle = CommonUtil.GetWindowTitle(winHandle);
            IList<Marks> marks = new List<Marks>() {
                                HelperMethods.Add("index", element.id),
                                HelperMethods.Add("automation_id", element.id),
                                HelperMethods.Add("control_type_name", element.typeName),
                                HelperMethods.Add("class_name", element.typeName),
                                HelperMethods.Add("name", element.name),
                                HelperMethods.Add("rect_top", element.screenTop.ToString()),
                                HelperMethods.Add("rect_right", element.getRight().ToString()),
                                HelperMethods.Add("rect_bottom", element.getBottom().ToString()),
                                HelperMethods.Add("rect_left", element.screenLeft.ToString()),
                                HelperMethods.Add("type", element.type.ToString()),
                                HelperMethods.Add("framework_id", element.relativeId),
                                HelperMethods.Add("active_window", element.activeWindowName),
                                HelperMethods.Add("p_name", element.p_name),
                                HelperMethods.Add("p_automation_id", element.p_id),
                                HelperMethods.Add("p_control_type", element.p_typeName),
                                HelperMethods.Add("p_type", element.p_type.ToString()),
                                HelperMethods.Add("runtime_id", element.id),
                                HelperMethods.Add("help_text", element.helpText),
                                HelperMethods.Add("automatic_css_selector", selector),
                                HelperMethods.Add("accessibility_type", "sapgui"),
                                HelperMethods.Add("window_title", windowTitle)
                         };
            return marks;
        }

        /// <summary>
        /// Uses the same stored, unscaled values as the list overload. It sets control_type to the
        /// numeric type and leaves help_text unset.
        /// </summary>
        public MarksV1 GetMarksV1()
        {
            Log.Debug("Creating MarksV1 for SAP element");
            MarksV1 elementMark = new MarksV1
            {
                index = GetCurrentID() ,
                automation_id = GetCurrentID(),
                control_type_name = element.typeName,
                name = GetCurrentName(),
                framework_id = element.relativeId,
                rect_top = GetTop() ,
                rect_right = element.getRight(),
                rect_bottom = element.getBottom(),
                rect_left = GetLeft(),
                control_type = element.type,
                class_name = element.typeName,
                p_name = element.p_name,
                p_automation_id = element.p_id,
                p_control_type = element.p_typeName,
                p_type = element.p_type.ToString(),
                active_window = element.activeWindowName
            };
            return elementMark;
        }

        public int GetRight()
        {
            return element.getRight();
        }

        public int GetTop()
        {
            return element.screenTop;
        }

        /// <summary>
        /// Relative left and top are stored apart from screenLeft and screenTop, so they are not
        /// derived from the screen coordinates.
        /// </summary>
        public int GetRelativeLeft()
        {
            return element.left;
        }

        public int GetRelativeTop()
        {
            return element.top;
        }

        public int GetHeight()
        {
            return element.height;
        }

        public int GetWidth()
        {
            return element.width;
        }

        /// <summary>
        /// Returns the wrapper, not the GuiComponent; callers must cast it to ZalveliaSAPWrapper
        /// and call getSAPElement to reach the live component.
        /// </summary>
        public Object getElement()
        {
            return element;
        }

        public string GetCurrentLocalizedControlType()
        {
            return GetCurrentControlType();
        }

        /// <summary>
        /// Gives screen coordinates, with right and bottom derived from the stored width and
        /// height.
        /// </summary>
        public tagRECT GetBoundingRectangle()
        {
            tagRECT rectObj;
            rectObj.left = GetLeft();
            rectObj.top = GetTop();
            rectObj.bottom = GetBottom();
            rectObj.right = GetRight();
            return rectObj;
        }

        /// <summary>
        /// Returns an empty array, so SAP elements have no runtime id here; the list mark uses the
        /// element id for runtime_id instead.
        /// </summary>
        public Array GetRunTimeId()
        {
            return new int[] { };
        }

        /// <summary>
        /// Does nothing for SAP elements; it returns without touching marks or writing any image.
        /// </summary>
        public void CollectCVTrainingData(IntPtr hWnd, IUIAutomation automation, IList<Marks> marks, string imagePath, NativeMethods.RECT rect, bool treeWalk = false)
        {
            return;
        }

        public String GetHelpText()
        {
            return element.helpText;
        }

    }

}
