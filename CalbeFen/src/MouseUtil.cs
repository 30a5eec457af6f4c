/*
 * Keeps one static flag for whether the mouse is released. A setter overload writes the flag, and
 * checkForMousePress blocks the calling thread until the flag is true.
 */
using System.Threading;
using CalbeFen;

namespace CalbeFen
{
    public class MouseUtil
    {
        private static bool isMouseReleased = true;

        private const int MAX_RETRIES = 50;

        public static void IsMouseReleased(bool val)
        {
            isMouseReleased = val;
        }
        public static bool IsMouseReleased()
        {
            return isMouseReleased;
        }

        public static void checkForMousePress()
        {
            int count = 0;
            while (!isMouseReleased)
            {
                // After 50 waits of 100 ms (about 5 seconds) the flag is forced back to true, so a
                // release that is never reported cannot block forever.
                if (count == MAX_RETRIES)
                {
                    MouseUtil.isMouseReleased = true;
                    break;
                }
                count++;
                Thread.Sleep(100);
            }
        }

    }
}
