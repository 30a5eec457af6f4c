using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalbeFen.Ocr.OcrModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Ocr = ZalsaNor.Ocr.Ocr;

/// <summary>
/// The OCR job, run by the library's caller (Caller), whose folder holds tessdata: it enables
/// segmentation with the OCR settings and the request, names the target window (1001, in front on
/// the stand-in desktop at 0,0-900,600) and hands a page image to the engine, which writes its
/// reply on stdout. The page is also shown on the Xvfb screen where the window stands.
/// </summary>
public class OcrTests
{
    static void Evaluate(string hwnd, string settings)
    {
        // Same size as the window at 0,0-900,600, so page pixels match screen pixels.
        var page = new Bitmap(900, 600);
        using (var graphics = Graphics.FromImage(page))
        {
            graphics.Clear(Color.White);
            foreach (var (word, x, y) in new[] { ("ALPHA", 20, 20), ("BRAVO", 500, 20), ("CHARLIE", 20, 200), ("DELTA", 20, 400), ("ALPHA", 500, 400) })
                graphics.DrawString(word, new Font("DejaVu Sans", 28), Brushes.Black, x, y);
        }
        var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 900, 600), BackgroundImage = page };
        form.Show();
        // Pumps messages for about 1 s so the form is painted on the screen before the OCR pass.
        for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }

        Ocr.Instance.EnableSegmentation(JsonConvert.DeserializeObject<DesktopOcrSettings>(settings), FinderTests.Request("desktop_ocr", "\"step\":1"));
        // A handle other than 1001 names a window that is not in front, and its frames give no
        // reply.
        Ocr.Instance.updateActiveWindowDetails(Process.GetCurrentProcess().Id, int.Parse(hwnd));
        Ocr.Instance.performOcrEvaluation(page);
    }

    static void EvaluateAfter(string hwnd, string failing, string settings)
    {
        Evaluate(hwnd, failing);
        Evaluate(hwnd, settings);
    }

    private static List<JObject> Replies(int hwnd, string settings, string failing = null)
    {
        using (var run = Caller.Start())
        {
            // Links the native libraries and tessdata into the caller's folder.
            foreach (var dir in new[] { "x64", "tessdata" })
                Process.Start("ln", $"-s \"{Path.Combine(StandinDesktop.Data, "..", dir)}\" \"{run.App}\"").WaitForExit();
            // Waits at most 60 s for the child.
            run.Start(failing == null ? new[] { "-caller", "OcrTests.Evaluate", hwnd.ToString(), settings }
                : new[] { "-caller", "OcrTests.EvaluateAfter", hwnd.ToString(), failing, settings }).WaitForExit(60000);
            // Only replies carrying foundText count.
            return Caller.Json(run).Where(reply => reply["foundText"] != null).ToList();
        }
    }

    [Fact]
    public void ReadsEveryWordOfThePage()
    {
        var reply = Replies(1001, "{'language':'eng'}").Single();

        Assert.Equal("ALPHA BRAVO CHARLIE DELTA ALPHA", (string)reply["foundText"]);
        Assert.Equal(new[] { 24, 1001 }, new[] { (int)reply["notificationType"], (int)reply["wnd_handle"] });
    }

    [Fact]
    public void AreasArePercentsOfTheTargetWindowOnTheScreen()
    {
        // Percents of 900×600: the first area is x 0-450, y 0-120 and holds ALPHA at 20,20. The
        // second is y 360-540 and holds DELTA at 20,400.
        var reply = Replies(1001, "{'language':'eng','areas':[{'left':0,'top':0,'width':50,'height':20},{'left':0,'top':60,'width':50,'height':30}]}").Single();

        Assert.Equal("ALPHA DELTA", (string)reply["foundText"]);
    }

    [Fact]
    public void APassThatFailedDoesNotStopTheNextFrames()
    {
        // A width of 0 makes the first pass fail.
        var reply = Replies(1001, "{'language':'eng','areas':[{'left':0,'top':0,'width':50,'height':20}]}",
            "{'language':'eng','areas':[{'left':0,'top':0,'width':0,'height':20}]}").Single();

        Assert.Equal("ALPHA", (string)reply["foundText"]);
    }

    [Fact]
    public void FramesOfAWindowNotInFrontAreDropped()
    {
        Assert.Empty(Replies(2001, "{'language':'eng'}"));
    }
}
