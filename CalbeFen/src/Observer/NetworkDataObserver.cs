/*
 * Flags oversized network messages. Each message's UTF-8 byte count is compared with a 700 KB
 * limit. An oversized message logs an Error naming its caller, at most once every fifteen minutes
 * across all callers. Smaller ones are ignored.
 */
using System;
using System.Text;
using CalbeFen;
using System.Diagnostics;

namespace CalbeFen.Observer
{
    public class NetworkDataObserver
    {
        private const int MaxMessageSizeKb = 700;
        private static readonly TimeSpan LogThrottle = TimeSpan.FromMinutes(15);
        /// <summary>
        /// MinValue makes the first oversized message log at once.
        /// </summary>
        private static DateTime _lastLogTime = DateTime.MinValue;

        public static void ProcessMessage(string message)
        {
            try
            {
                if (CommonUtil.DisableMonitoring)
                {
                    return;
                }
                if (message == null) return;

                int messageSize = Encoding.UTF8.GetByteCount(message);
                // The limit is 700 × 1024 = 716,800 bytes. A message of 716,801 bytes is reported
                // as "700 KB" because the division is integer.
                int maxSizeBytes = MaxMessageSizeKb * 1024;

                if (messageSize > maxSizeBytes)
                {
                    var now = DateTime.UtcNow;
                    if (now - _lastLogTime >= LogThrottle)
                    {
                        string source = GetMessageSource();
                        Logger.Log.Error($"[Impact][NetworkDataObserver] MessageSize: {messageSize / 1024} KB, " +
                                         $"Threshold: {MaxMessageSizeKb} KB, MessageSource: {source}");
                        _lastLogTime = now;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged here, never thrown, so the caller is not affected.
                Logger.Log.Error($"[Impact][NetworkDataObserver] Exception in ProcessMessage: {ex}");
            }
        }

        private static string GetMessageSource()
        {
            // Counting from this method, frame 1 is ProcessMessage and frame 2 is the method that
            // called it.
            var st = new StackTrace();
            if (st.FrameCount > 2)
            {
                var frame = st.GetFrame(2);
                var method = frame.GetMethod();
                return method.DeclaringType.FullName + "." + method.Name;
            }
            return "Unknown";
        }
    }
}
