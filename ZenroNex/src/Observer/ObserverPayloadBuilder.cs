using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenroNex.Observer
{
    /// <summary>
    /// Process-wide mutable payload; every send reuses and overwrites these same dictionaries.
    /// </summary>
    public static class ObserverPayloadBuilder {

        private static Dictionary<string, object> logDataProperties = new Dictionary<string, object>
        {
            { "string.milestone", "-" },
            { "string.timestamp", "-" },
            { "string.context_id", "-" },
            { "string.script_name", "AutoUpdater" },
            { "int.iframe_depth", 0 },
            { "string.deployment_type", "CLOUD" },
            { "string.delivery_type", "Desktop" },
            { "string.app_type", "DesktopApp" },
            { "string.account_type", "-" },
            { "string.session_id", "-" },
            { "string.is_page_refresh", "-" }
        };

        /// <summary>
        /// Only keys listed here can be set; SetPropertyValue silently ignores any other key.
        /// </summary>
        private static Dictionary<string, object> payloadProperties = new Dictionary<string, object>
        {
            { "ent_id", "" },
            { "org_id", "" },
            { "unq_id", "" },
            { "on_id", "-" },
            { "user", "" },
            { "device_browser_size", "-" },
            { "device_screen_resolution", "-" },
            { "device_language", "-" },
            { "device_browser", "chrome" },
            { "device_browser_version", "-" },
            { "device_category", "-" },
            { "device_mobile_device_info", "-" },
            { "device_operating_system", "" },
            { "device_operating_system_version", "" },
            { "platform", "" },
            { "message_id", "" },
            { "class_name", " ZenroNex.Observer.observerUtility.cs" },
            { "method_name", "initiateSendLogRequest" },
            { "level", "" },
            { "module", "Desktop_HC" },
            { "message", "" },
            { "log_data", "" }
        };

        public static void Initialise()
        {
            // A 32-character lowercase hex string from the GUID bytes. It is made once per
            // Initialise, so every message sent after that carries the same unq_id and message_id.
            string messageId = BitConverter.ToString(Guid.NewGuid().ToByteArray()).Replace("-", "").ToLower();

            SetPropertyValue("unq_id", messageId);
            SetPropertyValue("message_id", messageId); 

            string username = Environment.UserName;
            // Base64 is an encoding, not encryption; the name can be decoded straight back.
            byte[] usernameBytes = Encoding.UTF8.GetBytes(username);
            
            string encodedUsername = Convert.ToBase64String(usernameBytes);
            SetPropertyValue("user", encodedUsername);

            SetPropertyValue("device_operating_system", RuntimeInformation.OSDescription);
            SetPropertyValue("device_operating_system_version", Environment.OSVersion.Version.ToString());
            SetPropertyValue("platform", Environment.OSVersion.Platform.ToString());
        }

        public static object GetPropertyByName(string propertyName)
        {
            if (payloadProperties.ContainsKey(propertyName))
            {
                return payloadProperties[propertyName];
            }
            return null;
        }

        /// <summary>
        /// Unknown names are ignored, not added, so a typo in a key leaves the value unset.
        /// </summary>
        public static void SetPropertyValue(string propertyName, object propertyValue)
        {
            if (payloadProperties.ContainsKey(propertyName))
            {
                payloadProperties[propertyName] = propertyValue;
            }
        }

        public static object GetLogDataPropertyByName(string logDataPropertyName)
        {
            if (logDataProperties.ContainsKey(logDataPropertyName))
            {
                return logDataProperties[logDataPropertyName];
            }
            return null;
        }

        public static void SetLogDataPropertyValue(string logDataPropertyName, string logDataPropertyValue)
        {
            if (logDataProperties.ContainsKey(logDataPropertyName))
            {
                logDataProperties[logDataPropertyName] = logDataPropertyValue;
            }
        }

        public static Dictionary<string, object> GetAllLogDataProperties()
        {
            // Returns the live dictionary, not a copy, so callers can change the shared state.
            return logDataProperties;
        }

        public static Dictionary<string, object> GetAllProperties()
        {
            return payloadProperties;
        }
    }
}
