using CalbeFen.Contract;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CalbeFen.Helper;

/// <summary>
/// Shared cache of organisation settings. Every public getter except IsNativeObserverEnabled
/// refetches first, so the fields keep their last values when a fetch fails.
/// </summary>
public static class ConfigHelper
{
    private static readonly string StopTaldabexKey = "stop_taldabex";
    private static readonly string StopHealthCheckerKey = "stop_desktop_healthchecker";
    private static readonly string EnableNativeObserverKey = "enable_native_observer";
    private static readonly string PerformanceSampleRateKey = "Performance_Sample_Rate";
    private static readonly string DisableMonitoringKey = "Disable_Monitoring";
    private static bool _stopTaldabex = false;
    private static bool _stopHealthChecker = false;
    private static bool _enableNativeObserver = true;
    /// <summary>
    /// Starts as disabled, so monitoring stays off until a fetched config explicitly enables it.
    /// </summary>
    private static bool _disableMonitoring = true;
    private static int _performanceSampleRateInSeconds = 5;

    // Helper: Try opening stream with retries and timeout, runs OpenRead inside Task::Run, waits up to 10 seconds for completion
    private static Stream OpenReadWithAttempts(string url, int maxAttempts = 5, int timeoutSeconds = 10)
    {
        Stream result = null;
        Exception lastException = null;

        var sw = Stopwatch.StartNew();

        // Each attempt gets a new WebClient, so a timed-out attempt does not leave state behind
        // for the next one.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var client = new WebClient();

                // Run OpenRead in a task and wait with timeout
                var openReadTask = Task.Run(() => client.OpenRead(url));

                // Wait bounds only this caller. A timed-out OpenRead task keeps running in the
                // background, and any stream it later returns is never read.
                if (openReadTask.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    result = openReadTask.Result;
                    break; // success, exit retry loop
                }
                else
                {
                    // Timeout occurred before OpenRead returned
                    // Dispose client in case and set timeout exception to rethrow
                    client.Dispose();
                    // The message says 10s, but the real limit is timeoutSeconds.
                    lastException = new TimeoutException("Timeout while fetching org config (OpenRead > 10s)");
                    // Continue retrying if attempts remain
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error($"ConfigHelper : OpenReadWithAttempts OpenRead attempt {attempt} failed. Exception: {ex.Message}");
                // Wait and Result wrap the OpenRead error, so the WebException itself is kept.
                lastException = (ex as AggregateException)?.InnerException ?? ex;
                // Continue retrying if attempts remain
            }
        }

        sw.Stop();
        Logger.Log.Debug($"ConfigHelper : OpenRead total time taken : {sw.ElapsedMilliseconds} ms, Operation successfull : {result != null}");
        if (result == null)
        {
            Logger.Log.Error($"ConfigHelper : All attempts to fetch org config failed.", lastException);
            // A TimeoutException is rethrown only when the last attempt timed out. If it threw,
            // the last error is that exception instead.
            throw lastException ?? new Exception("Unknown error during OpenRead attempts.");
        }

        return result;
    }
    /// <summary>
/// Fetches organization configuration from the API endpoint and processes monitoring settings.
/// 
/// This method performs the following operations:
/// 1. Retrieves the configuration URL from registry settings
/// 2. Fetches JSON configuration from the API endpoint with retry logic
/// 3. Parses the JSON response to extract monitoring and feature flags
/// 4. Iterates through native_app_id arrays to determine monitoring settings
/// 5. Sets global flags for disable_monitoring, enable_native_observer, and performance_sample_rate
/// 6. Logs the fetched configuration values
/// 
/// The method implements conflict resolution logic:
/// - If any Native App ID has Disable_Monitoring=true, monitoring is disabled globally
/// - If any Native App ID has Disable_Monitoring=false (and no true values), monitoring is enabled
/// - enable_native_observer uses the first encountered value
/// - performance_sample_rate uses the first encountered value, or the larger value if multiple exist
/// 
/// Exception Handling:
/// - TimeoutException: Logs timeout error when every API request attempt exceeds its 10-second timeout
/// - Any other exception (a web error, an empty or malformed body, a missing array): logged as a
///   fetch error, and the fields keep the values of the last fetch
/// 
/// Global Variables Updated:
/// - _stopTaldabex: Controls whether Taldabex should be suspended
/// - _stopHealthChecker: Controls whether health checker should be suspended
/// - _disableMonitoring: Controls monitoring functionality
/// - _enableNativeObserver: Controls native observer functionality
/// - _performanceSampleRateInSeconds: Controls performance sampling rate
/// </summary>
    public static void FetchOrgConfig()
    {
        try
        {
            string url = RegistryHelper.GetOrgIdURL();
            Logger.Log.Info($"ConfigHelper : Fetching org config from: {url}");

            using Stream stream = OpenReadWithAttempts(url, maxAttempts: 5, timeoutSeconds: 10);
            using StreamReader streamReader = new StreamReader(stream);
            // The stream comes from the retry helper, but ReadToEnd itself has no timeout.
            string json = streamReader.ReadToEnd();
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("Invalid org configuration");
            }
            JObject data = JObject.Parse(json);
            // The values are read into locals and stored only once the whole body has been read,
            // so a body that fails to parse leaves every field as the last fetch set it.
            bool stopTaldabex = (bool?)data[StopTaldabexKey] ?? false;
            bool stopHealthChecker = (bool?)data[StopHealthCheckerKey] ?? false;
            // Reset on each fetch so a value from an earlier fetch cannot stay in force. With no
            // Disable_Monitoring flag anywhere, monitoring ends up disabled.
            bool disableMonitoring = true; // Default value
            bool enableNativeObserver = _enableNativeObserver;
            int performanceSampleRateInSeconds = _performanceSampleRateInSeconds;
            bool DisableMonitoringValue = false;
            bool EnableMonitoringValue = false;
            bool hasEnableFlag = false;
            // A missing "config" or "native_app_id" array makes the loop throw
            // NullReferenceException, which the last catch below logs.
            JArray configArray = (JArray)data["config"];
            {
                bool hasPerformanceFlag = false;
                foreach (JObject item in configArray)
                {
                    JArray nativeAppIdArray = (JArray)item["native_app_id"];
                    foreach (JObject app in nativeAppIdArray)
                    {
                        if (app[DisableMonitoringKey] != null)
                        {
                            bool monitoringFlag = (bool)app[DisableMonitoringKey];
                            if (monitoringFlag == true)
                            {
                                // If any disable flag of any native app ID is true, Taldabex should be disabled
                                DisableMonitoringValue = true;
                            }
                            else
                            {
                                EnableMonitoringValue = true;
                            }
                        }

                        if (app[EnableNativeObserverKey] != null && !hasEnableFlag)
                        {
                            enableNativeObserver = (bool)app[EnableNativeObserverKey];
                            hasEnableFlag = true;
                        }

                        if (app[PerformanceSampleRateKey] != null)
                        {
                            // Sample rate rule: the first value wins. Later values only replace it
                            // while it is positive. A negative value then sticks, otherwise the
                            // larger one is kept. Example: 5, 10, 3 gives 10; 5, -1, 20 gives -1.
                            int sampleRate = (int)app[PerformanceSampleRateKey];
                            if (!hasPerformanceFlag)
                            {
                                performanceSampleRateInSeconds = sampleRate;
                                hasPerformanceFlag = true;
                            }
                            else
                            {
                                if (performanceSampleRateInSeconds > 0)
                                {
                                    if (sampleRate < 0)
                                    {
                                        performanceSampleRateInSeconds = sampleRate;
                                    }
                                    else
                                    {
                                        performanceSampleRateInSeconds = performanceSampleRateInSeconds < sampleRate ? sampleRate : performanceSampleRateInSeconds;
                                    }
                                }
                            }
                        }
                    }
                    // Checked after each config entry, not after each app. Later entries are
                    // skipped once any app disables monitoring, so their sample rates are ignored.
                    if (DisableMonitoringValue)
                    {
                        // No need to proceed further
                        break;
                    }
                }
            }
            // A single true in any app beats every false. If neither flag appears, the default of
            // true set above stays.
            if (DisableMonitoringValue)
                disableMonitoring = true;
            else if (EnableMonitoringValue)
                disableMonitoring = false;
            // Default value
            if (!hasEnableFlag)
            {
                // With no observer flag in the fetch, this resets to true and does not keep the
                // value from a previous fetch.
                enableNativeObserver = true;
            }
            _stopTaldabex = stopTaldabex;
            _stopHealthChecker = stopHealthChecker;
            _disableMonitoring = disableMonitoring;
            _enableNativeObserver = enableNativeObserver;
            _performanceSampleRateInSeconds = performanceSampleRateInSeconds;
            Logger.Log.Info("Taldabex suspended - " + _stopTaldabex.ToString());
            Logger.Log.Info("Enable Native Observer - " + _enableNativeObserver.ToString());
            Logger.Log.Info("Disable Monitoring - " + _disableMonitoring.ToString());
        }
        catch (TimeoutException to)
        {
            Logger.Log.Error("Timeout while fetching org app config.", to);
        }
        catch (Exception e)
        {
            Logger.Log.Error("Error while fetching org app config.", e);
        }
    }

    /**
     * Get flag to stop Taldabex
     */
    public static bool IsTaldabexSuspended()
    {
        // Every call makes a network round trip with up to 5 attempts of 10 seconds each.
        FetchOrgConfig();
        return _stopTaldabex;
    }

    /**
     * Get flag to enable native observer
     */
    public static bool IsNativeObserverEnabled()
    {
        return _enableNativeObserver;
    }

    /**
     * Get flag to stop health checker
     */
    public static bool IsHealthCheckerSuspended()
    {
        FetchOrgConfig();
        return _stopHealthChecker;
    }

    /**
     * Get monitoring data
     */
    public static void GetMonitoringData()
    {
        FetchOrgConfig();
        // Copies the cached values even if the fetch failed, so CommonUtil may get values from an
        // earlier fetch or the defaults.
        CommonUtil.PerformanceSampleRateInSeconds = _performanceSampleRateInSeconds;
        CommonUtil.DisableMonitoring = _disableMonitoring;
    }

    /**
     * Extract first ent_id from config data.
     */
    public static string GetFirstEntIdFromConfig()
    {
        try
        {
            using WebClient client = new WebClient();
            // A single attempt with no timeout, unlike FetchOrgConfig.
            Stream stream = client.OpenRead(RegistryHelper.GetOrgIdURL());

            using StreamReader streamReader = new StreamReader(stream);
            string json = streamReader.ReadToEnd();
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("Invalid org configuration");
            }
            JObject data = JObject.Parse(json);
            JArray configArray = (JArray)data["config"];
            // An empty or missing "config" array throws, and the catch below gives the empty
            // string.
            JObject firstConfig = (JObject)configArray[0];
            return (string)firstConfig["ent_id"];
        }
        catch (Exception e)
        {
            Logger.Log.Error("Error while fetching ent id from config.", e);
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks whether the player is currently stopped based on the GalleTraState.json file.
    /// </summary>
    /// <returns>True if the player is stopped, otherwise false.</returns>
    public static bool IsPlayerStopped()
    {
        // When SLI is enabled the state file is read from the per-user data path, otherwise from
        // the player install folder.
        string path = StartupConfiguration.Instance.IsSliEnabled ? UsersDataFolders.GetUserTaldabexSliPlayerDataPath() : RegistryHelper.GetInstallPath();

        string jsonPath = Path.Combine(path, "GalleTraState.json");
        // Throws if the file is missing. The caller must handle that.
        string json = File.ReadAllText(jsonPath);
        dynamic data = JsonConvert.DeserializeObject(json);
        bool res = (string)data["PlayerState"] == "stop";
        Logger.Log.Info("Player stopped - " + res.ToString());
        return res;
    }

    /// <summary>
    /// Retrieves the health check interval, in milliseconds, from the application's configuration settings.
    /// </summary>
    public static double GetHealthCheckInterval()
    {
        string? healthCheckInterval = ConfigurationManager.AppSettings["HealthCheckIntervalInMinutes"];
        // Falls back to 10 minutes (600000 ms) when the setting is empty or not a number. The
        // value is parsed with the current culture.
        return string.IsNullOrEmpty(healthCheckInterval) || !double.TryParse(healthCheckInterval, out double res)
            ? TimeSpan.FromMinutes(10).TotalMilliseconds
            : TimeSpan.FromMinutes(res).TotalMilliseconds;
    }

    public static string GetEditorInstallPath()
    {
        string editorInstallPath = string.Empty;
        try
        {
            string propertiesFilePath = CommonUtil.GetTaldabexPropertiesFilePath();
            if (File.Exists(propertiesFilePath))
            {
                editorInstallPath = File.ReadAllText(propertiesFilePath);
                // Appends the folder only when it is not already at the end, so a file holding
                // either the parent or the full path gives the same result.
                if (!editorInstallPath.EndsWith("Taldabex Studio", StringComparison.OrdinalIgnoreCase))
                {
                    editorInstallPath = Path.Combine(editorInstallPath, "Taldabex Studio");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log.Error($"{ex}");
        }

        return editorInstallPath;
    }
}
