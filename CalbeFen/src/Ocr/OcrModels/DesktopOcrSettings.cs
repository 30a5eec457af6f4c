namespace CalbeFen.Ocr.OcrModels
{
    /// <summary>
    /// OCR settings of a segmentation request; area positions and sizes are percentages of the
    /// window.
    /// </summary>
    public class DesktopOcrSettings
    {
        public string language { get; set; }
        public bool debug_mode { get; set; }
        public OcrArea[] areas { get; set; }
    }

    public class OcrArea
    {
        public int top { get; set; }
        public int left { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
}
