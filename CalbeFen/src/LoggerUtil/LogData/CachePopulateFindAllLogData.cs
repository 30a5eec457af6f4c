/*
 * Holds the keys for "CachePopulateFindAllObserver" messages, with a CleanValue that changes only
 * the Duration value.
 */
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public class CachePopulateFindAllLogData
	{
		public static readonly string ParentKey = "CachePopulateFindAllObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"WindowHandle",
			"PageTitle",
			"Algorithm",
			"ElementsAmount",
			"Duration"
		};

		public static string CleanValue(string key, string value)
		{
			if (key.Equals("Duration", System.StringComparison.OrdinalIgnoreCase) &&
				value.EndsWith("seconds", System.StringComparison.OrdinalIgnoreCase))
			{
				// Strips a trailing "seconds" in any case, e.g. "1.75 Seconds" becomes "1.75";
				// other units and keys are returned as written.
				return value.Substring(0, value.Length - "seconds".Length).Trim();
			}

			return value;
		}
	}
}
