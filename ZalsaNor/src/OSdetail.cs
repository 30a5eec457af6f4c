/*
 * Holds the Windows version strings that GetOSDetails reads from the registry. ToString reports
 * only productName and releaseId, so X and Y give " ProductName X releaseId Y", with a leading
 * space.
 */
using System.Dynamic;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.WindowsAPI.DllImport;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using CalbeFen.WindowsAPI.Struct;
using ZalsaNor;
using ZalsaNor.Finder;
using ZalsaNor.Model;
using ZalsaNor.Ocr;
using ZalsaNor.Segmentation;

namespace ZalsaNor
{
    public class OSdetail
    {
        public string productName { get; set; }
        public string csdVersion { get; set; }
        public string currentBuild { get; set; }
        public string releaseId { get; set; }

        public override string ToString()
        {
            return $" ProductName {this.productName} releaseId {this.releaseId}";
        }
    }
}
