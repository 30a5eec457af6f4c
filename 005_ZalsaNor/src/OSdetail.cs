using System.Dynamic;
using System.Windows.Automation;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.WindowsAPI.DllImport;
using Message = CalbeFen.Ipc.Message;
using CalbeFen.Helper;
using CalbeFen.Logger;
using CalbeFen.WindowsAPI.Struct;
using System.Windows.Automation.Text;
using ZalsaNor;
using ZalsaNor.Finder;
using ZalsaNor.Finder.Web;
using ZalsaNor.Model;
using ZalsaNor.Ocr;
using ZalsaNor.Segmentation;
using static CalbeFen.Enums.EnumList;
using System.Windows.Automation.Provider;
using CalbeFen.Ipc;
using CalbeFen.Ipc.IpcMessages;
using CalbeFen.WindowsAPI.Rpc;

namespace ZalsaNor
{
    /// <summary>
    /// Holds the Windows version values read from the registry; any of them is an empty string when
    /// the value is missing or the read failed.
    /// </summary>
    public class OSdetail
    {
        public string productName { get; set; }
        public string csdVersion { get; set; }
        public string currentBuild { get; set; }
        public string releaseId { get; set; }

        /// <summary>
        /// Only product name and release id go into the text; csdVersion and currentBuild are
        /// filled but never printed.
        /// </summary>
        public override string ToString()
        {
            return $" ProductName {this.productName} releaseId {this.releaseId}";
        }
    }
}
