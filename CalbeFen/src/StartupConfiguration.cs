/*
 * Reads startup.config.xml from the application base directory once, when the single instance is
 * created. It exposes IsSliEnabled and the registry hive that setting selects. A missing or
 * unreadable file prints its error to the console and leaves IsSliEnabled false, which selects
 * CurrentUser; true selects LocalMachine.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using log4net;

namespace CalbeFen
{
    public class StartupConfiguration
    {
        private static readonly StartupConfiguration _instance = new StartupConfiguration();

        // Public static property to access the singleton instance
        public static StartupConfiguration Instance => _instance;

        // Public properties for settings
        public bool IsSliEnabled { get; private set; }
        
        // Private constructor to prevent external instantiation
        private StartupConfiguration()
        {
            Load(); 
        }

        // Method to load settings from the configuration file
        private void Load()
        {
            var config = LoadSettingsDocument("startup.config.xml");
            if(config == null) return;

            var startupSettings = config.Descendants("StartupSettings").Elements();
            // Only the first SliEnabled child of any StartupSettings element counts.
            var currentSetting = startupSettings.FirstOrDefault(x => x.Name == "SliEnabled");
            // The value is lower-cased but not trimmed, so "TRUE" enables the setting while " true
            // " does not.
            IsSliEnabled = (currentSetting?.Value.ToLower() == "true");
        }

        private XDocument LoadSettingsDocument(string filePath)
        {
            try
            {
                return XDocument.Load(Path.Combine(AppContext.BaseDirectory, filePath));
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
            return null;
        }

        public RegistryHive CurrentRegistryHive => IsSliEnabled ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;

    }
}
