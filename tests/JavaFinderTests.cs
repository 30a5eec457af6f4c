using System;
using System.IO;
using System.Linq;
using System.Threading;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Observer;
using WindowsAccessBridgeInterop;
using ZalsaNor.Finder;
using Xunit;

/// <summary>
/// The Java finder (F13) as the library's caller uses it: it hands in the Java Access Bridge through
/// FinderBridge.JavaAccessBridge and sends requests for the Java window 9001 of tests/data/java.txt
/// (144 DPI desktop, so marks are divided by 1.5). The requests make Java the process-wide type,
/// which turns off engaging UI Automation windows, so each test ends by clearing it.
/// </summary>
public class JavaFinderTests : IDisposable
{
    public JavaFinderTests()
    {
        StandinDesktop.Use();
        DisplayScalingObserver.Instance.Initialize();
        // The bridge is built after STANDIN_JAVA is set.
        // TheOlderFinderSearchesChildrenAfterAHiddenOne also sets it first, then builds a new
        // bridge to swap the data.
        Environment.SetEnvironmentVariable("STANDIN_JAVA", Path.Combine(StandinDesktop.Data, "java.txt"));
        FinderBridge.JavaAccessBridge = new AccessBridge();
    }

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so this runs after
    /// every test.
    /// </summary>
    public void Dispose() => CommonUtil._accessibility_type = null;

    /// <summary>
    /// The fragment has no braces. For example, Step("panel", 1) gives
    /// "control_type":"panel","child_index":1, and next nests inside next_desktop_selector. The
    /// type "=" is an exact match.
    /// </summary>
    private static string Step(string controlType, int childIndex, string name = null, string type = "=", string next = null) =>
        "\"control_type\":\"" + controlType + "\",\"child_index\":" + childIndex +
        (name == null ? "" : ",\"attributes\":[{\"attribute\":\"name\",\"value\":\"" + name + "\",\"type\":\"" + type + "\"}]") +
        (next == null ? "" : ",\"next_desktop_selector\":{" + next + "}");

    private static string InForm(string step) => Step("rootpane", 1, next: Step("panel", 1, next: step));

    private static FinderResponse Execute(string json, string method = "desktop_get_element_by_type", bool cancelled = false)
    {
        var source = new CancellationTokenSource();
        // A token cancelled up front must make the finder answer 500.
        if (cancelled) source.Cancel();
        return FinderBridge.Execute(FinderTests.Request(method, "\"step\":1," + json).With(r => { r.wnd_handle = "9001"; r.accessibilityType = "java"; }), source);
    }

    private static ResponseV1 Find(string json, bool cancelled = false) => Execute(json, cancelled: cancelled).response;

    private static Request JavaRequest(string json) =>
        FinderTests.Request("desktop_get_element_by_type", "\"step\":1," + json).With(r => { r.wnd_handle = "9001"; r.accessibilityType = "java"; });

    /// <summary>The older Java finder, which the library's caller can build itself.</summary>
    private static ResponseV1 FindV1(string json) => new JavaFinderV1().FindAllElementsByType(JavaRequest(json));

    [Fact]
    public void ByTypeByConditionAndFirstByTypeFollowTheChainToTheJavaElement()
    {
        foreach (var method in new[] { "desktop_get_element_by_type", "desktop_get_element_by_condition", "desktop_get_first_element_by_type" })
        {
            var response = Execute(InForm(Step("pushbutton", 3, "Save order")), method).response;

            var mark = response.marksHierarchy.Single();
            Assert.Equal(new[] { "Save order", "pushbutton", "java" }, new[] { mark.name, mark.control_type_name, mark.accessibilityType });
            Assert.Equal(new[] { 80, 266, 146, 286 }, new[] { mark.rect_left, mark.rect_top, mark.rect_right, mark.rect_bottom });
            Assert.Equal(new[] { 66, 66, 466, 333 }, new[] { response.RootLeft, response.RootTop, response.RootRight, response.RootBottom });
        }
    }

    [Fact]
    public void AWrongChildIndexFallsBackToTheTreeSearchWhichGivesTheNeighbours()
    {
        // Index 9 does not exist, so the chain fails. The tree search then reports the parent and
        // both siblings.
        var mark = Find(InForm(Step("pushbutton", 9, "Save order"))).marksHierarchy.Single();

        Assert.Equal(new[] { "Save order", "Order form", "panel", "Customer name", "text", "Cancel" },
            new[] { mark.name, mark.p_name, mark.p_control_type, mark.ps_name, mark.ps_control_type, mark.ns_name });
    }

    [Fact]
    public void AChainThatFailsIsSearchedAgainThroughItsNamedSteps()
    {
        // The scrollpane step does not lead to the form, so the named step "Cancel" is searched
        // again and found inside "Order form".
        var blurred = Find(Step("rootpane", 1, next: Step("scrollpane", 1, next: Step("pushbutton", 4, "Cancel"))));
        // A chain with no named step has nothing to search again by, so it gives 404.
        var unnamed = Find(Step("rootpane", 1, next: Step("scrollpane", 1)));
        var emptyBounds = Find(Step("rootpane", 1, next: Step("panel", 3)));
        var cancelled = Find(InForm(Step("pushbutton", 3, "Save order")), true);

        Assert.Equal("Order form", blurred.marksHierarchy.Single(m => m.name == "Cancel").p_name);
        Assert.Equal(new[] { 404, 404, 500 }, new[] { unnamed.status, emptyBounds.status, cancelled.status });
    }

    [Fact]
    public void NamesMatchByTheAttributeTypeAfterUrlDecoding()
    {
        // "%20" is decoded to a space before comparing, and "~" matches a part of the name.
        foreach (var (value, type) in new[] { ("Save", "startsWith"), ("order", "endsWith"), ("ve%20or", "~"), ("Save%20order", "=") })
            Assert.Equal("Save order", Find(Step("pushbutton", 0, value, type)).marksHierarchy.Single().name);

        Assert.Equal("Customer name", Find(Step("text", 0, "Customer name")).marksHierarchy.Single().name);
        // The regex type finds nothing for this plain name.
        Assert.Equal(404, Find(Step("pushbutton", 0, "Save order", "regex")).status);
    }

    [Fact]
    public void AStableElementIsAnsweredFromTheLookupCache()
    {
        var first = Find(InForm(Step("pushbutton", 9, "Cancel"))).marksHierarchy.Single();
        // The label step would match nothing. The answer can only come from the cache entry of
        // lookup_id.
        var cached = Find("\"is_element_stable\":true,\"lookup_id\":" + first.lookup_id + "," + Step("label", 1, "Nothing like it"));

        Assert.Equal(new[] { "Cancel", "Save order" }, new[] { cached.marksHierarchy.Single().name, cached.marksHierarchy.Single().ps_name });
    }

    [Fact]
    public void AppsThatDoNotScaleGetTheirMarksMultiplied()
    {
        // The flag is static, so it is restored in finally to keep it from other tests.
        CommonUtil.IsJavaCustomScalingRequired = true;
        try
        {
            var mark = Find(Step("pushbutton", 0, "Help")).marksHierarchy.Single();
            Assert.Equal(new[] { 900, 690, 1020, 735 }, new[] { mark.rect_left, mark.rect_top, mark.rect_right, mark.rect_bottom });
        }
        finally
        {
            CommonUtil.IsJavaCustomScalingRequired = false;
        }
    }

    [Fact]
    public void TheOlderFinderFollowsTheChainAndFallsBackToTheTreeSearch()
    {
        var saved = FindV1(InForm(Step("pushbutton", 3, "Save order"))).marksHierarchy.Single();
        var form = FindV1(Step("rootpane", 1, next: Step("panel", 1))).marksHierarchy.Single();
        var cancel = FindV1(InForm(Step("pushbutton", 3, "Cancel"))).marksHierarchy.Single();
        var moved = FindV1(InForm(Step("pushbutton", 9, "Save order"))).marksHierarchy.Single();

        Assert.Equal(new[] { "Save order", "Customer name", "Cancel" }, new[] { saved.name, saved.ps_name, saved.ns_name });
        // The form is the first child of its parent, so it has no previous sibling.
        Assert.Equal(new[] { "Order form", null, "Help" }, new[] { form.name, form.ps_name, form.ns_name });
        Assert.Equal(new[] { "Cancel", "Save order" }, new[] { cancel.name, cancel.ps_name });
        Assert.Equal(new[] { "Save order", "Order form" }, new[] { moved.name, moved.p_name });
    }

    [Fact]
    public void TheOlderFinderSearchesChildrenAfterAHiddenOne()
    {
        var app = Path.GetTempFileName();
        try
        {
            // The second child is neither visible nor sized. Help, which follows it, must still be
            // found.
            File.WriteAllLines(app, new[] { "J|9001|7", "N|1|root pane|||enabled,visible|100,100,600,400",
                "N|2|panel|||enabled|0,0,0,0", "N|2|push button|Help||enabled,visible|600,460,80,30" });
            // Each test's constructor sets STANDIN_JAVA and the bridge again, so this swap does
            // not outlast the test.
            Environment.SetEnvironmentVariable("STANDIN_JAVA", app);
            FinderBridge.JavaAccessBridge = new AccessBridge();

            Assert.Equal("Help", FindV1(Step("pushbutton", 1, "Help")).marksHierarchy.Single().name);
        }
        finally
        {
            File.Delete(app);
        }
    }

    [Fact]
    public void TheOlderFinderScalesSegmentationMarksByTheWindowsMonitor()
    {
        // The marks match the single find above, so they are scaled by the monitor of window 9001.
        var response = new JavaFinderV1().FindAllElementsByConditionForSegmentation(
            new[] { new MultiFindRequest { request = JavaRequest(Step("pushbutton", 0, "Save order")), wnd_handle = "9001" } }.ToList(), (IntPtr)9001, CancellationToken.None).Single();

        var mark = response.marksHierarchy.Single();
        Assert.Equal(new[] { 80, 266, 146, 286 }, new[] { mark.rect_left, mark.rect_top, mark.rect_right, mark.rect_bottom });
    }

    [Fact]
    public void MultiFindAnswersEveryJavaSubRequestAsNotFound()
    {
        // Help is found by a single find, yet as a Java sub-request of a multi-find it is answered
        // 404.
        var response = Execute("\"multi_find_request\":[{" + Step("pushbutton", 0, "Help") + ",\"step\":2,\"flow_id\":\"f\"},{" + Step("label", 0, "Customer") + ",\"step\":3,\"flow_id\":\"f\"}]",
            "desktop_get_elements_for_multifind");

        Assert.Equal(new[] { 404, 404 }, response.multi_find_response.Select(r => r.status));
    }
}
