/*
 * Holds the keys for "SegmentationObserver" messages; the three image-comparison times and
 * Threshold lose their unit words, while other keys are only trimmed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CalbeFen.LoggerUtil.LogData
{
	public static class SegmentationObserverLogData
	{
		public const string ParentKey = "SegmentationObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"AverageImageComparisonTime",
			"MaxImageComparisonTime",
			"MaxTimestamp",
			"ImageComparisonTime",
			"Threshold"
		};

		public static string CleanValue(string key, string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return value;

			if (key.Equals("AverageImageComparisonTime", StringComparison.OrdinalIgnoreCase) ||
				key.Equals("MaxImageComparisonTime", StringComparison.OrdinalIgnoreCase) ||
				key.Equals("ImageComparisonTime", StringComparison.OrdinalIgnoreCase) ||
				key.Equals("Threshold", StringComparison.OrdinalIgnoreCase))
			{
				// At each position "seconds" wins over "sec" and "s", e.g. "0.042 sec" gives
				// "0.042"; any other "s" in the value is stripped too.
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
