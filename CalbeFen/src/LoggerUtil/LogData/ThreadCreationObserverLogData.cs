/*
 * Holds the keys for "ThreadCreationObserver" messages; CleanValue only trims, and a null value
 * stays null through the conditional access.
 */
using System;
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public static class ThreadCreationObserverLogData
	{
		public const string ParentKey = "ThreadCreationObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"Finder",
			"CachePopulate",
			"Segmentation",
			"SystemEvent"
		};

		public static string CleanValue(string key, string value) => value?.Trim();
	}
}
