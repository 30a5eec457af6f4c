/*
 * Turns log events at configured levels into JSON notifications. Each one carries a formatted text
 * line plus version info, caller and platform details, and a metadata dictionary. getLogData
 * builds that dictionary by checking the rendered message for each known observer prefix, then
 * using ExtractValue and that observer's CleanValue to collect key/value pairs. The JSON is passed
 * to NetworkDataObserver.ProcessMessage and also written to standard output.
 */
using log4net.Appender;
using log4net.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using CalbeFen.Observer;

namespace CalbeFen.LoggerUtil
{
    internal class TaldabexLogAppender : AppenderSkeleton
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            // The level name is lowercased before the lookup, so the configured list must hold
            // lowercase names.
            if (CommonUtil.LevelsToLog.Contains(loggingEvent.Level.Name.ToLower()))
            {
                string message = getFormattedLogMessage(loggingEvent);
                if (message.Trim().Length > 0)
                {
                    TaldabexLogMessage taldabexMsg = new TaldabexLogMessage();
                    taldabexMsg.notificationType = (int)Contract.RequestData.Message.sendlog;
                    taldabexMsg.message = message + " " + SoftwaresVersionInfo.GetVersions();
                    // Metadata is parsed from the bare rendered message, not the formatted line,
                    // so the timestamp and caller text never take part in key matching.
                    taldabexMsg.metadata = getLogData(loggingEvent.RenderedMessage);
                    taldabexMsg.level = loggingEvent.Level.Name;
                    if (loggingEvent.ExceptionObject != null)
                    {
                        // Only the stack trace is sent; when there is no exception the field stays
                        // null.
                        taldabexMsg.stacktrace = loggingEvent.ExceptionObject.StackTrace;
                    }
                    taldabexMsg.classname = loggingEvent.LocationInformation.ClassName;
                    taldabexMsg.methodname = loggingEvent.LocationInformation.MethodName;
                    taldabexMsg.platform = CommonUtil.GetWindowsVersion();
                    taldabexMsg.device_language = System.Globalization.CultureInfo.CurrentUICulture.Name;
                    // TimeStamp is local time and ToString follows the current culture, so the
                    // format of this text depends on machine settings.
                    taldabexMsg.timestamp = loggingEvent.TimeStamp.ToString();
                    string jsonMessage = JsonConvert.SerializeObject(taldabexMsg,Newtonsoft.Json.Formatting.None);
                    NetworkDataObserver.ProcessMessage(jsonMessage);
                    Console.WriteLine(jsonMessage);
                    Console.Out.Flush();
                }
            }
        }

        private static string getFormattedLogMessage(LoggingEvent loggingEvent)
        {
            String timeStamp = loggingEvent.TimeStamp.ToShortDateString() + " " + loggingEvent.TimeStamp.TimeOfDay.ToString();
            // Produces text such as "<short date> 14:03:07.1234567 INFO [5] Worker.Run (42) -
            // started"; TimeOfDay shows a fraction only when it is nonzero.
            return string.Format("{0} {1} [{2}] {3}.{4} ({5}) - {6}", timeStamp, loggingEvent.Level, loggingEvent.ThreadName, loggingEvent.LocationInformation.ClassName, loggingEvent.LocationInformation.MethodName, loggingEvent.LocationInformation.LineNumber, loggingEvent.RenderedMessage);
        }

        public static Dictionary<string, string> getLogData(string logMessage)
        {
            // Case-insensitive keys let lookups ignore the casing used in the key lists.
            Dictionary<string, string> logData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			if (string.IsNullOrEmpty(logMessage))
				return logData;

			// The list is rebuilt on every call. Its order matters: a later matching schema
			// overwrites shared keys such as Process or Threshold and sets the final MessageType.
			var schemaMap = new List<(string Prefix, List<string> Keys, Func<string, string, string> Clean)>
            {
                ("ResourceObserver", CalbeFen.LoggerUtil.LogData.ResourceObserverLogData.Keys, CalbeFen.LoggerUtil.LogData.ResourceObserverLogData.CleanValue),
                ("ResourceLimitExceeded", CalbeFen.LoggerUtil.LogData.ResourceObserverLogData.ThresholdExceededKeys, CalbeFen.LoggerUtil.LogData.ResourceObserverLogData.CleanValue),
                ("NetworkDataObserver", CalbeFen.LoggerUtil.LogData.NetworkDataObserverLogData.Keys, CalbeFen.LoggerUtil.LogData.NetworkDataObserverLogData.CleanValue),
                (CalbeFen.LoggerUtil.LogData.AccessibilityLogData.ParentKey, CalbeFen.LoggerUtil.LogData.AccessibilityLogData.Keys, CalbeFen.LoggerUtil.LogData.AccessibilityLogData.CleanValue),
                (CalbeFen.LoggerUtil.LogData.CachePopulateLogData.ParentKey, CalbeFen.LoggerUtil.LogData.CachePopulateLogData.Keys, CalbeFen.LoggerUtil.LogData.CachePopulateLogData.CleanValue),
                (CalbeFen.LoggerUtil.LogData.CachePopulateFindAllLogData.ParentKey, CalbeFen.LoggerUtil.LogData.CachePopulateFindAllLogData.Keys, CalbeFen.LoggerUtil.LogData.CachePopulateFindAllLogData.CleanValue),
                (CalbeFen.LoggerUtil.LogData.EventDataLogData.ParentKey, CalbeFen.LoggerUtil.LogData.EventDataLogData.Keys, CalbeFen.LoggerUtil.LogData.EventDataLogData.CleanValue),
                ("FinderObserver", CalbeFen.LoggerUtil.LogData.FinderObserverLogData.Keys, CalbeFen.LoggerUtil.LogData.FinderObserverLogData.CleanValue),
                ("SegmentationObserver", CalbeFen.LoggerUtil.LogData.SegmentationObserverLogData.Keys, CalbeFen.LoggerUtil.LogData.SegmentationObserverLogData.CleanValue),
                ("IPCObserver", CalbeFen.LoggerUtil.LogData.IPCObserverLogData.Keys, CalbeFen.LoggerUtil.LogData.IPCObserverLogData.CleanValue),
                ("ThreadCreationObserver", CalbeFen.LoggerUtil.LogData.ThreadCreationObserverLogData.Keys, CalbeFen.LoggerUtil.LogData.ThreadCreationObserverLogData.CleanValue),
                (CalbeFen.LoggerUtil.LogData.ApplicationStartLogData.ParentKey, CalbeFen.LoggerUtil.LogData.ApplicationStartLogData.Keys, CalbeFen.LoggerUtil.LogData.ApplicationStartLogData.CleanValue),
                (CalbeFen.LoggerUtil.LogData.ApplicationStopLogData.ParentKey, CalbeFen.LoggerUtil.LogData.ApplicationStopLogData.Keys, CalbeFen.LoggerUtil.LogData.ApplicationStopLogData.CleanValue),
            };

			foreach (var (prefix, keys, clean) in schemaMap)
			{
				// Prefixes are found anywhere in the message and in any case, so one message can
				// match several schemas.
				if (logMessage.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) < 0)
					continue;

				foreach (var key in keys)
				{
					// Each key is found by its first occurrence in the whole message, not only in
					// the text after the prefix.
					var value = ExtractValue(logMessage, key);
					// Missing keys, and keys with nothing after them, are skipped here, so
					// CleanValue never receives null or empty from this loop.
					if (string.IsNullOrEmpty(value))
						continue;

					value = clean(key, value);
					logData[key] = value;
				}

				// Set even when none of the schema's keys were found.
				logData["MessageType"] = prefix;
			}

			return logData;
		}

		/// <summary>
		/// Returns the text after the first case-insensitive occurrence of the key, skipping
		/// spaces, colons and equals signs, up to the next comma, newline or the end, trimmed. For
		/// example, MaxCpu in "MaxCpu: 45 %, AvgCpu: 10 %" gives "45 %", and a key at the very end
		/// gives an empty string.
		/// </summary>
		internal static string ExtractValue(string input, string key)
		{
			int start = input.IndexOf(key, StringComparison.OrdinalIgnoreCase);
			if (start == -1) return null;

			start += key.Length;
			while (start < input.Length && (input[start] == ' ' || input[start] == ':' || input[start] == '='))
				start++;

			int end = input.IndexOfAny(new[] { ',', '\n' }, start);
			if (end == -1) end = input.Length;

			return input.Substring(start, end - start).Trim();
		}
	}

	public class TaldabexLogMessage
	{
		public string message { get; set; }
		public string level { get; set; }
		public string stacktrace { get; set; }
		public string device_language { get; set; }
		public string platform { get; set; }
		public string timestamp { get; set; }
		public string classname { get; set; }
		public string methodname { get; set; }
		public int notificationType { get; set; }
		/// <summary>
		/// The appender never assigns this, so Newtonsoft's default settings write it as null.
		/// </summary>
		public string module { get; set; }
		public Dictionary<string,string> metadata { get; set; }
		/// <summary>
		/// A public field rather than a property, which Newtonsoft still serializes, so every
		/// payload carries true.
		/// </summary>
		public bool desktop_to_web_log = true;
	}
}
