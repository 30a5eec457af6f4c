/*
 * Holds the keys and cleanup for "FinderObserver" messages: Duration and Threshold lose their unit
 * words and are trimmed, while every other key is only trimmed.
 */
using System;
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
    public static class FinderObserverLogData
    {
        public const string ParentKey = "FinderObserver";
        public static readonly List<string> Keys = new List<string>
        {
            "Method",
            "Duration",
            "Threshold",
            "NoOfElements",
            "FlowId",
            "StepNo"
        };

        public static string CleanValue(string key, string value)
        {
            // Null, empty and whitespace-only values are returned as they came in.
            if (string.IsNullOrWhiteSpace(value)) return value;

            if (key.Equals("Duration", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Threshold", StringComparison.OrdinalIgnoreCase))
            {
                // Removal runs from the longest word to the shortest, because taking "s" first
                // would turn "seconds" into "econd".
                value = RemoveCaseInsensitive(value, "seconds");
                value = RemoveCaseInsensitive(value, "sec");
                // Every "s" anywhere in the value is removed, not just a trailing unit; e.g. "0.8
                // sec" gives "0.8 ", which the trim then turns into "0.8".
                value = RemoveCaseInsensitive(value, "s");

                value = value.Trim();
            }
            else
            {
                value = value.Trim();
            }

            return value;
        }

        /// <summary>
        /// Deletes every case-insensitive occurrence, rescanning from the start after each removal,
        /// so text that a removal joins together is matched again.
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
