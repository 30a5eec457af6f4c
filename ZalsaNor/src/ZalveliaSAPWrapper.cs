using System;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder;
using sapfewse;

namespace ZalsaNor
{
    // SAP Element is a wrapper on GuiComponent which is a windows object
    // This class is created to avoid unnecessary COM calls to windows object to save time
    public class ZalveliaSAPWrapper
    {
        private GuiComponent actualElement = null;
        public String id { get; set; } // getId of GuiComponent
        public String name { get; set; } // getName of GUI Component
        public Boolean containerType { get; set; } // getContainerType
        public int type { get; set; } // getType
        public String typeName { get; set; } // getTypeName
        public int height { get; set; } // getClientHeight
        public int width { get; set; } // getClientWidth
        public int left { get; set; } // getClientAreaLeft
        public int top { get; set; } // getClientAreaTop
        public string helpText { get; set; } //getHelpText

        //parent
        public String p_name { get; set; }
        public String p_id { get; set; }
        public int p_type { get; set; }
        public String p_typeName { get; set; }
        public String activeWindowId { get; set; }
        public String activeWindowName { get; set; }
        public String relativeId { get; set; }

        /// <summary>
        /// Bottom and right come from screen position plus client size; e.g. screenTop 100 and
        /// height 20 give 100+20 = 120.
        /// </summary>
        public int getBottom()
        {
            return screenTop + height;
        }

        public int getRight()
        {
            return screenLeft + width;
        }

        public int screenLeft { get; set; } // getScreenLeft
        public int screenTop { get; set; } // getScreenTop

        /// <summary>
        /// The live COM object, used when cached values aren't enough, such as for fresh
        /// coordinates.
        /// </summary>
        public GuiComponent getSAPElement()
        {
            return actualElement;
        }

        public void setSAPElement(GuiComponent element)
        {
            actualElement = element;
        }

    }

}
