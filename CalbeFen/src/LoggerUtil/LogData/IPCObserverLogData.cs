/*
 * Holds the keys for "IPCObserver" messages; AverageTime and MaxTime lose their unit words, while
 * other values are only trimmed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CalbeFen.LoggerUtil.LogData
{
	public static class IPCObserverLogData
	{
		public const string ParentKey = "IPCObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"AverageTime",
			"MaxTime",
			"MaxTimestamp",
			"IPCCallWithMaxTime",
			"IpcCallCount"
		};

		public static string CleanValue(string key, string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return value;

			if (key.Equals("AverageTime", StringComparison.OrdinalIgnoreCase) ||
				key.Equals("MaxTime", StringComparison.OrdinalIgnoreCase))
			{
				// At each position the alternation tries "seconds" before "sec" and "s", so "1.5
				// seconds" becomes "1.5"; any other "s" in the value is removed as well.
				value = Regex.Replace(value, "seconds|sec|s", "", RegexOptions.IgnoreCase).Trim();
			}
			else
			{
				value = value.Trim();
			}

			return value;
		}
	}
}
