namespace ZenroNex.Observer
{
    /// <summary>
    /// Telemetry endpoints and log levels.
    /// </summary>
    public static class ObserverConst
    {
        public const string USPRODDOMAIN = "https://taldabex.com";
        public const string EUPRODDOMAIN = "https://eu.taldabex.com";
        public const string TESTDOMAIN = "https://uataz.peltebex.com";
        public const string APIPATH = "/service/log/collect/";

        public enum LogLevel
        {
            ALL = 100,
            DEBUG = 200,
            WARNING = 300,
            PERFORMANCE = 400,
            ERROR = 500,
            /// <summary>
            /// INFO has a higher number than ERROR, so the values do not sort by severity.
            /// </summary>
            INFO = 600
        }
    }
}
