using System;
using UIAutomationClient;
using log4net;
using CalbeFen;
using CalbeFen.Observer;

namespace ZalsaNor
{
    /// <summary>
    /// Helpers shared by the shell and non-shell lookups for copying component properties into a
    /// wrapper.
    /// </summary>
    class SAPCommonUtil
    {
        /// <summary>
        /// Reads every property by name through PlayerUtil, so the id argument must be a
        /// GuiComponent that has all of these properties. A missing or null property fails on the
        /// cast or on ToString.
        /// </summary>
        public static void GetZalveliaWrapper<T>(ZalveliaSAPWrapper element, T id) where T : class
        {
            //setting default values
            element.setSAPElement((sapfewse.GuiComponent)id);
            element.screenLeft = (int)PlayerUtil.GetProperty(id, "ScreenLeft");
            element.id = PlayerUtil.GetProperty(id, "Id").ToString();
            element.height = (int)PlayerUtil.GetProperty(id, "Height");
            element.screenTop = (int)PlayerUtil.GetProperty(id, "ScreenTop");
            element.helpText = PlayerUtil.GetProperty(id, "Text").ToString();
            element.relativeId = SAPCommonUtil.GetRelativeId(element.id);
            var par = PlayerUtil.GetProperty(id, "Parent");
            // Parent details are only filled when a parent exists. Otherwise the p_ fields keep
            // whatever values the wrapper already had.
            if (par != null)
            {
                element.p_id = PlayerUtil.GetProperty(par, "Id").ToString();
                element.p_name = PlayerUtil.GetProperty(par, "Name").ToString();
                element.p_type = (int)PlayerUtil.GetProperty(par, "TypeAsNumber");
                element.p_typeName = PlayerUtil.GetProperty(par, "Type").ToString();
            }
            element.name = PlayerUtil.GetProperty(id, "Name").ToString();
            element.left = (int)PlayerUtil.GetProperty(id, "Left");
            element.top = (int)PlayerUtil.GetProperty(id, "Top");
            element.type = (int)PlayerUtil.GetProperty(id, "TypeAsNumber");
            element.typeName = PlayerUtil.GetProperty(id, "Type").ToString();
            element.containerType = (bool)PlayerUtil.GetProperty(id, "ContainerType");
            element.width = (int)PlayerUtil.GetProperty(id, "Width");
        }

        /// <summary>
        /// Strips everything before the first "/wnd[", so the id no longer depends on the session.
        /// For example, "/app/con[0]/ses[0]/wnd[0]/usr" becomes "/wnd[0]/usr". An id without
        /// "/wnd[" is returned unchanged.
        /// </summary>
        public static string GetRelativeId(string id)
        {
            string s = id;
            int i = s.IndexOf("/wnd[");
            if (i != -1)
            {
                return s.Substring(i);
            }
            return id;
        }
    }
}
