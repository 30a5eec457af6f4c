namespace CalbeFen.Contract.Struct
{
    /// <summary>
    /// Per-monitor scale factor, resolution and horizontal and vertical offset.
    /// </summary>
    public class MonitorInformation
    {
        public double scaleFactor { get; set; }
        public int resolutionX { get; set; }
        public int resolutionY { get; set; }
        public int offsetX { get; set; }
        public int offsetY { get; set; }
    }
}
