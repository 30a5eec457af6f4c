using System;
using System.IO;

namespace CalbeFen
{
    public class UsersDataFolders
    {
        private static readonly string TaldabexStudioUserRelFolder = "Taldabex\\Studio";
        private static readonly string TaldabexStudioPlayerUserRelFolder = "Taldabex\\Studio\\Player";
        /// <summary>
        /// This player folder sits directly under the vendor folder, beside Studio rather than
        /// inside it.
        /// </summary>
        private static readonly string TaldabexSliPlayerUserRelFolder = "Taldabex\\Player";
        private static readonly string GalleTraCrashpadRelFolder = "Taldabex\\User Data";

        private static string GetUserLocalAppDataFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string GetUserTaldabexStudioDataPath()
        {
            string localAppDataFolderPath = GetUserLocalAppDataFolderPath();
            return Path.Combine(localAppDataFolderPath, TaldabexStudioUserRelFolder);
        }

        public static string GetUserTaldabexStudioPlayerDataPath()
        {
            string localAppDataFolderPath = GetUserLocalAppDataFolderPath();
            return Path.Combine(localAppDataFolderPath, TaldabexStudioPlayerUserRelFolder);
        }

        public static string GetUserTaldabexSliPlayerDataPath()
        {
            string localAppDataFolderPath = GetUserLocalAppDataFolderPath();
            return Path.Combine(localAppDataFolderPath, TaldabexSliPlayerUserRelFolder);
        }

        public static string GetUserTaldabexCrashpadPath()
        {
            string localAppDataFolderPath = GetUserLocalAppDataFolderPath();
            return Path.Combine(localAppDataFolderPath, GalleTraCrashpadRelFolder);
        }

    }
}
