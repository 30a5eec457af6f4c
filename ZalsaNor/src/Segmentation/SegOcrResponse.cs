/*
 * Finder response that also carries the OCR text produced by a segmentation pass.
 */
using System.Drawing;
using System.Drawing.Imaging;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.WindowsAPI.DllImport;
using CalbeFen.Helper;
using ZalsaNor.Finder;
using ZalsaNor.Model;
using ZalsaNor.Ocr;
using ZalsaNor.Segmentation;
using WindowsPoint = System.Drawing.Point;

namespace ZalsaNor.Segmentation
{
    class SegOcrResponse : FinderResponse
    {
        public string foundText { get; set; }
    }
}
