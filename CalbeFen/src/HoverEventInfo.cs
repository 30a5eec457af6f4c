/*
 * Carries a process id, a class name and a scale factor that defaults to -999.
 */
namespace CalbeFen
{
    public class HoverEventInfo
    {
        public int pid
        {
            get;
            set;
        }
        public string className
        {
            get;
            set;
        }
        public double scaleFactor
        {
            get;
            set;
        } = -999;
    }
}
