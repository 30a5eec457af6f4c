using System.Drawing;
using System.Drawing.Imaging;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.WindowsAPI.DllImport;
using CalbeFen.Helper;
using System.Windows.Automation;
using ZalsaNor.Finder;
using ZalsaNor.Finder.Web;
using ZalsaNor.Model;
using ZalsaNor.Ocr;
using ZalsaNor.Util;
using ZalsaNor.Segmentation;
using WindowsPoint = System.Drawing.Point;

namespace ZalsaNor.Segmentation
{
    /// <summary>
    /// OCR result sent back to the caller; foundText holds the recognised words joined by single
    /// spaces.
    /// </summary>
    class SegOcrResponse : FinderResponse
    {
        public string foundText { get; set; }
    }
}
