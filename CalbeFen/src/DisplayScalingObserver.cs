/*
 * Tracks display scaling for the whole desktop, for the display device and for each screen, and
 * refreshes it when Windows reports a change to display settings. One shared instance is used.
 * Initialize measures once and subscribes to SystemEvents.DisplaySettingsChanged, and each change
 * re-measures every value before DisplaySettingChanged is raised, so handlers read fresh numbers.
 * Dispose removes the subscription. Every measurement divides a device context's desktop vertical
 * resolution by its reported vertical resolution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalbeFen
{
    public class DisplayScalingObserver
    {
        public static DisplayScalingObserver Instance { get; } = new DisplayScalingObserver();

        public float DesktopScale { get; private set; }

        public float DisplayScale { get; private set; }

        /// <summary>
        /// Keyed by Screen and rebuilt from Screen.AllScreens on every update, so screens removed
        /// since the last change drop out.
        /// </summary>
        private readonly Dictionary<Screen, float> _scaleFactors = new Dictionary<Screen, float>(16);

        public event EventHandler DisplaySettingChanged;

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        private static extern IntPtr DeleteDC(IntPtr hdc);

        private enum DeviceCap : int
        {
            Vertres = 10,
            DesktopVertres = 117
        }

        public void Initialize()
        {
            UpdateDisplayScales();
            SystemEvents.DisplaySettingsChanged += SystemEventsOnDisplaySettingsChanged;
        }

        public void Dispose()
        {
            SystemEvents.DisplaySettingsChanged -= SystemEventsOnDisplaySettingsChanged;
        }

        /// <summary>
        /// Screens with no entry, including every screen before Initialize runs, fall back to 1.0.
        /// </summary>
        public float GetScaleFactorFromHwnd(IntPtr hWnd)
        {
            var screen = Screen.FromHandle(hWnd);
            if (_scaleFactors.TryGetValue(screen, out float scaleFactor))
            {
                return scaleFactor;
            }
            return 1.0f;
        }

        private void SystemEventsOnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // Scales are updated before the event fires, so subscribers that query this instance
            // see the new values.
            UpdateDisplayScales();
            DisplaySettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateDisplayScales()
        {
            DesktopScale = GetDesktopScalingFactor();
            DisplayScale = GetDisplayScalingFactor();
            _scaleFactors.Clear();
            foreach (var screen in Screen.AllScreens)
            {
                _scaleFactors.Add(screen, GetScreenScalingFactor(screen));
            }
        }

        /// <summary>
        /// Divides the desktop's vertical resolution by the device's reported vertical resolution.
        /// 1620 over 1080 gives 1.5.
        /// </summary>
        private float GetScaleFactorFromHdc(IntPtr hDc)
        {
            var verticalResolution = GetDeviceCaps(hDc, (int)DeviceCap.Vertres);
            var desktopVerticalResolution = GetDeviceCaps(hDc, (int)DeviceCap.DesktopVertres);
            return (float)desktopVerticalResolution / verticalResolution;
        }

        private float GetDesktopScalingFactor()
        {
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                // The device context borrowed from Graphics must be released in finally, even if
                // GetDeviceCaps throws, before the Graphics object is disposed.
                var hDc = graphics.GetHdc();
                try
                {
                    return GetScaleFactorFromHdc(hDc);
                }
                finally
                {
                    graphics.ReleaseHdc(hDc);
                }
            }
        }

        private float GetDisplayScalingFactor()
        {
            // CreateDC returns a context that must be freed with DeleteDC, which the finally block
            // guarantees.
            var hDc = CreateDC("DISPLAY", null, null, IntPtr.Zero);
            try
            {
                return GetScaleFactorFromHdc(hDc);
            }
            finally
            {
                DeleteDC(hDc);
            }
        }

        private float GetScreenScalingFactor(Screen screen)
        {
            // Naming the screen's device gives a context for that one monitor, so each screen gets
            // its own factor.
            var hDc = CreateDC(null, screen.DeviceName, null, IntPtr.Zero);
            try
            {
                return GetScaleFactorFromHdc(hDc);
            }
            finally
            {
                DeleteDC(hDc);
            }
        }
    }
}
