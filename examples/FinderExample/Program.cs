using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using WindowsAccessBridgeInterop;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using ZalsaNor;
using ZalsaNor.Finder;
using ZalsaNor.Finder.Shadowui;

namespace FinderExample
{
    /// <summary>
    /// Finds elements the way the finder's caller does: it points the stand-in desktop at a file,
    /// sets up the library, engages the target window, hands one request to FinderBridge.Execute
    /// and prints the response. Usage: FinderExample.exe desktop.txt request.json [--java java.txt];
    /// with --java the caller hands in a Java Access Bridge over the stand-in Java application in
    /// that file (format: stubs/WindowsAccessBridgeInterop).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Environment.SetEnvironmentVariable("STANDIN_DESKTOP", Path.GetFullPath(args[0]));
            log4net.Config.XmlConfigurator.Configure();
            Logger.Initialize(log4net.LogManager.GetLogger(typeof(Program)));
            DisplayScalingObserver.Instance.Initialize();
            if (args.Length > 3 && args[2] == "--java")
            {
                Environment.SetEnvironmentVariable("STANDIN_JAVA", Path.GetFullPath(args[3]));
                FinderBridge.JavaAccessBridge = new AccessBridge();
            }

            var request = JsonConvert.DeserializeObject<Request>(File.ReadAllText(args[1]));
            var window = new IntPtr(Convert.ToInt32(request.wnd_handle));
            int processId = ProcessUtil.GetProcessIdFromHandle(window);

            // The caller tracks the target application and engages its window before the first
            // find, so the shadow cache holds the window's elements.
            ProcessUtil.TrackProcess(processId);
            AccesibilityUtil.EnableAccessibility(window, false, processId);
            while (ShadowUIManager.IsPopulateInProgress())
                Thread.Sleep(20);

            FinderResponse response = FinderBridge.Execute(request, new CancellationTokenSource());
            Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
        }
    }
}
