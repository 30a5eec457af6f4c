/*
 * Holds the keys for "CachePopulateObserver" messages, with a CleanValue that changes only the
 * Duration value.
 */
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public class CachePopulateLogData
	{
		public static readonly string ParentKey = "CachePopulateObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"MultipleCachePopulate",
			"WindowHandle",
			"Duration"
		};

		public static string CleanValue(string key, string value)
		{
			if (key.Equals("Duration", System.StringComparison.OrdinalIgnoreCase) &&
				value.EndsWith("seconds", System.StringComparison.OrdinalIgnoreCase))
			{
				// Strips a trailing "seconds" in any case, e.g. "0.4 seconds" becomes "0.4"; other
				// units and keys are returned as written.
				return value.Substring(0, value.Length - "seconds".Length).Trim();
			}

			return value;
		}
	}
}
