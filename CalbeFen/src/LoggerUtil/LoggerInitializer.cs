/*
 * Sets up log4net and builds per-user log folder paths. InitializeStudioLogger picks a folder,
 * stores it as the global LogFilePath property, loads the XML configuration and passes the logger
 * to Logger.Initialize. The three helpers each append "log" to a different user data folder.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace CalbeFen.LoggerUtil
{
    public static class LoggerInitializer
    {
        public static ILog InitializeStudioLogger(Type declaringType, string defaultLogPath = ".\\src\\log", bool isSliMode = false)
        {
            // This must run before Configure so that the loaded configuration can use the folder.
            // isSliMode swaps defaultLogPath for the per-user studio path.
            GlobalContext.Properties["LogFilePath"] = isSliMode ? GetStudioLogPathForUser() : defaultLogPath;
            XmlConfigurator.Configure(); 
            ILog log = LogManager.GetLogger(declaringType);

            Logger.Initialize(log);
            return log;
        }

        public static string GetStudioLogPathForUser()
        {
            return Path.Combine(UsersDataFolders.GetUserTaldabexStudioDataPath(), "log");
        }

        public static string GetStudioPlayerLogPathForUser()
        {
            return Path.Combine(UsersDataFolders.GetUserTaldabexStudioPlayerDataPath(), "log");
        }

        public static string GetSliPlayerLogPathForUser()
        {
            return Path.Combine(UsersDataFolders.GetUserTaldabexSliPlayerDataPath(), "log");
        }
    }
}
