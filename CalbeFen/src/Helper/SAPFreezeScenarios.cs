/*
 * Decides whether a window handle should be skipped. ShouldSkipWindowHandle is true for a window
 * of class FILE_WINDOW_DIALOG_CLASS whose UI Automation element reports true for
 * NativeDialogPropertyId, or for a window whose title contains an entry of
 * CommonUtil.WindowTitlesToExclude. A zero handle is never skipped.
 */
using log4net;
using System;
using System.Linq;
using UIAutomationClient;

namespace CalbeFen.Helper;

public class SAPFreezeScenarios
{
    private const string FILE_WINDOW_DIALOG_CLASS = "#32770";
    private const int NativeDialogPropertyId = 30088;

    private static bool IsWindowsNativeDialog(IntPtr hWnd)
    {
        Logger.Log.DebugFormat("Checking if window with handle {0} is a native Windows dialog.", hWnd);
        if (hWnd == IntPtr.Zero)
        {
            Logger.Log.Info("Window handle is null or zero.");
            return false;
        }

        try
        {
            string className = WinApiHelper.GetClassName(hWnd);
            Logger.Log.DebugFormat("Window class name for handle {0} is {1}.", hWnd, className);

            if (className != null && className.Equals(FILE_WINDOW_DIALOG_CLASS))
            {
                Logger.Log.Debug("Window class name matches the file dialog class name.");
                try
                {
                    IUIAutomationElement element = AutomationUtil.GetRootElement(hWnd);
                    if (element != null)
                    {
                        var isNativeWindow = element.GetCurrentPropertyValue(NativeDialogPropertyId);
                        // For a window of that class that has a root element, this result is
                        // final: any value other than true returns false without the title check.
                        return isNativeWindow != null && isNativeWindow.Equals(true);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log.Error("Exception encountered while checking if window is a native Windows dialog.", e);
                }
            }
        }
        catch (Exception e)
        {
            Logger.Log.Error("Exception encountered while getting window class name.", e);
        }

        // Reached when the class differs, when the element is null, or after a logged exception.
        Logger.Log.Debug("Window is not a native Windows dialog. Explicitly checking for any titles to exclude");
        return CheckTitlesToExclude(hWnd);
    }

    public static bool ShouldSkipWindowHandle(IntPtr hWnd)
    {
        return IsWindowsNativeDialog(hWnd);
    }

    private static bool CheckTitlesToExclude(IntPtr hWnd) {
        string windowText = WinApiHelper.GetWindowText(hWnd);
        Logger.Log.DebugFormat("Window text for window handle {0} : {1}", hWnd, windowText);
        if (!string.IsNullOrEmpty(windowText) && CommonUtil.WindowTitlesToExclude != null) {
            // A plain substring match, which is case-sensitive; an empty title or a null list
            // gives false.
            return CommonUtil.WindowTitlesToExclude.Any(title => windowText.Contains(title));
        }
        return false;
    }
}
