using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using CalbeFen;
using CalbeFen.LoggerUtil;

namespace RalteZo
{
    internal static class Program
    {
        public static ILog Log;

        public static void Main(string[] args)
        {
            InitLogger();
            Log.Info($"Started with args: {String.Join(",", args)}");
            var flowUrl = ExtractFlowUrl(args);
            if (flowUrl == null)
            {
                Log.Info($"Taldabex Flow is not found in args: \"{String.Join("\" \"", args)}\"");
                return;
            }

            if (PlayerDetector.IsPlayerAlive())
                JsonLauncher.Run(flowUrl);
            else
                PlayerLauncher.Run(flowUrl);
        }

        private static string ExtractFlowUrl(string[] args)
        {
            var flowUrl = new List<String>(args).Find(arg => arg.Trim().ToLower().StartsWith(ZalveliaUrlFlowParser.ZalveliaFlowProtocol));
            if (flowUrl != null && flowUrl.EndsWith("/"))
                flowUrl = flowUrl.Substring(0, flowUrl.Length - 1);
            return flowUrl;
        }

        private static void InitLogger()
        {
            // The property is set before Configure so the configuration it loads can use this
            // path.
            GlobalContext.Properties["LogFilePath"] = GetLogPath();
            XmlConfigurator.Configure();
            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            CalbeFen.Logger.Initialize(Log);
        }

        private static string GetLogPath()
        {
            if (StartupConfiguration.Instance.IsSliEnabled)
            {
                return Path.Combine(LoggerInitializer.GetSliPlayerLogPathForUser(), "RalteZo.log");
            }
            else
            {
                // This relative path resolves against the current working directory.
                return ".\\log\\RalteZo.log";
            }
        }
    }
}
