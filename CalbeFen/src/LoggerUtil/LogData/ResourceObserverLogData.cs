/*
 * Holds the key lists for two message kinds, resource summaries and threshold-exceeded alerts,
 * which share one CleanValue that ignores the key.
 */
using System;
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public static class ResourceObserverLogData
	{
		public const string ParentKey = "ResourceObserver";
		/// <summary>
		/// Matches the prefix written in TaldabexLogAppender's schema list; both are plain strings
		/// and must stay equal.
		/// </summary>
		public const string ThresholdExceededParentKey = "ResourceLimitExceeded";

		public static readonly List<string> Keys = new List<string>
		{
			"Process",
			"MaxCpu",
			"AvgCpu",
			"MaxMemory",
			"AvgMemory",
			"MaxCpuTimeStamp",
			"MaxMemoryTimeStamp"
		};

		/// <summary>
		/// Process and Threshold also appear in other schemas, so the appender keeps the value from
		/// whichever matching schema it reads last.
		/// </summary>
		public static readonly List<string> ThresholdExceededKeys = new List<string>
		{
			"Process",
			"Metric",
			"CurrentValue",
			"Threshold",
		};

		public static string CleanValue(string key, string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return value;

            // Every key gets the same treatment: all "%" signs and every "MB" in any case are
            // removed, e.g. "73.4 %" gives "73.4" and "512 MB" gives "512".
            string cleaned = value.Replace("%", "");
            cleaned = RemoveCaseInsensitive(cleaned, "MB");
            return cleaned.Trim();
        }

        /// <summary>
        /// Rescans from the start after each removal until no occurrence is left.
        /// </summary>
        private static string RemoveCaseInsensitive(string input, string toRemove)
        {
            int index;
            while ((index = input.IndexOf(toRemove, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                input = input.Remove(index, toRemove.Length);
            }
            return input;
        }
    }
}
