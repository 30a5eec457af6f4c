using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using ZalsaNor.Finder;

namespace FinderExample
{
    /// <summary>
    /// Finds elements the way the finder's caller does: it points the stand-in desktop at a file,
    /// sets up the library, hands one request to FinderBridge.Execute and prints the response.
    /// Usage: FinderExample.exe desktop.txt request.json
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Environment.SetEnvironmentVariable("STANDIN_DESKTOP", Path.GetFullPath(args[0]));
            log4net.Config.XmlConfigurator.Configure();
            Logger.Initialize(log4net.LogManager.GetLogger(typeof(Program)));

            var request = JsonConvert.DeserializeObject<Request>(File.ReadAllText(args[1]));
            ProcessUtil.TrackProcess(ProcessUtil.GetProcessIdFromHandle(new IntPtr(Convert.ToInt32(request.wnd_handle))));

            FinderResponse response = FinderBridge.Execute(request, new CancellationTokenSource());
            Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
        }
    }
}
