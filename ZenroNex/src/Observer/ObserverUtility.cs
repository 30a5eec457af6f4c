using log4net;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using CalbeFen;
using CalbeFen.Helper;
using static CalbeFen.Logger;

namespace ZenroNex.Observer
{
    class ObserverUtility
    {
        /// <summary>
        /// One shared client for all posts; a new client per request could use up sockets.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();
        private static string _apiUrl;
        private static string _entId;
        private static string _orgId;
        private static bool _sendLog = true;
        public static void InitiateSendLogRequest()
        {
            try
            {
                // The collector is sent a JSON array with one object in it.
                string logPayload = $"[{JsonConvert.SerializeObject(ObserverPayloadBuilder.GetAllProperties())}]";

                Logger.Log.Debug("Observer payload : " + logPayload);

                // .Result blocks the calling thread, which is the timer thread during checks.
                var response = httpClient.PostAsync(_apiUrl, new StringContent(logPayload, Encoding.UTF8, "application/json")).Result;

                Logger.Log.Debug("Observer response status " + response.StatusCode);

                // A non-success status is only logged by the catch below; it never reaches the
                // caller.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Log.Error("Observer api error : " , ex);
            }
        }

        public static string GetDomain()
        {
            string devDomain = RegistryHelper.GetDevDomain();

            // Only a registry domain containing "taldabex.com" is used; any other value, including
            // an empty one, sends to the test domain.
            if (devDomain.ToLower().Contains("taldabex.com"))
            {
                return devDomain;
            }
            return ObserverConst.TESTDOMAIN;
        }

        public static void InitialisePayloadData()
        {
            ObserverPayloadBuilder.SetPropertyValue("ent_id", _entId);
            ObserverPayloadBuilder.SetPropertyValue("org_id", _orgId);
            ObserverPayloadBuilder.Initialise();
        }

        public static void Initialise(string entId)
        {
            try
            {
                _entId = string.IsNullOrEmpty(entId) ? RegistryHelper.GetOrgId() : entId;
                // The endpoint ends with the ent id, e.g. domain + "/service/log/collect/" +
                // entId.
                _apiUrl = GetDomain() + ObserverConst.APIPATH + _entId;
                _orgId = RegistryHelper.GetOrgId();

                Logger.Log.Debug("Dynamic logger url " + _apiUrl  + ", orgId : " + _orgId);

                InitialisePayloadData();
            }
            catch (Exception ex)
            {
                Log.Error("Exception in initialise observer payload " + ex);
            }
        }

        /// <summary>
        /// Sends over the shared static payload, so calls from more than one thread can mix up each
        /// other's fields.
        /// </summary>
        public static void SendLog(string logMessage, ObserverConst.LogLevel logLevel = ObserverConst.LogLevel.ERROR)
        {
            try
            {
                if (_sendLog)
                {
                    // The timestamp is refreshed on every send; other log_data fields keep their
                    // defaults.
                    ObserverPayloadBuilder.SetLogDataPropertyValue("string.timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());

                    // log_data holds a reference to the same dictionary, so later changes show up
                    // in it too.
                    ObserverPayloadBuilder.SetPropertyValue("log_data", ObserverPayloadBuilder.GetAllLogDataProperties());

                    ObserverPayloadBuilder.SetPropertyValue("message", logMessage);

                    ObserverPayloadBuilder.SetPropertyValue("level", (int)logLevel);

                    InitiateSendLogRequest();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in sendLog to server " + ex);
            }
        }
    }
}
