/*
 * Shares one static log4net logger, null until Initialize assigns it.
 */
namespace CalbeFen
{
    public class Logger
    {
        public static log4net.ILog Log;

        public static void Initialize(log4net.ILog LogInstance)
        {
            Log = LogInstance;
        }
    }
}
