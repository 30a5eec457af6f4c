using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using Newtonsoft.Json;
using ZalsaNor;
using ZalsaNor.Finder;
using ZalsaNor.Finder.Shadowui;
using Xunit;

/// <summary>
/// The finder jobs, called as the library's caller calls them: it tracks the target process,
/// engages the window (accessibility on, shadow cache filled) and hands requests to
/// FinderBridge.Execute.
/// </summary>
public static class RequestExtensions
{
    /// <summary>
    /// Changes the request in place and returns it, so adjustments fit inside an expression.
    /// </summary>
    public static Request With(this Request request, Action<Request> change)
    {
        change(request);
        return request;
    }
}

public class FinderTests
{
    /// <summary>
    /// Each test tracks its own process, the one whose id Engage passes when it enables
    /// accessibility.
    /// </summary>
    public FinderTests()
    {
        StandinDesktop.Use();
        ProcessUtil.TrackProcess(Process.GetCurrentProcess().Id);
    }

    /// <summary>
    /// One shadow cache fills at a time, so the caller lets a running fill end before it engages
    /// another window, and waits for that window's fill.
    /// </summary>
    public static void Engage(int hwnd)
    {
        while (ShadowUIManager.IsPopulateInProgress()) Thread.Sleep(20);
        AccesibilityUtil.EnableAccessibility((IntPtr)hwnd, false, Process.GetCurrentProcess().Id);
        while (ShadowUIManager.IsPopulateInProgress()) Thread.Sleep(20);
    }

    /// <summary>
    /// The method and json are spliced in without escaping, so json must already be valid JSON
    /// members. Every request defaults to window 1001, process notepad, UI Automation, flow "f" and
    /// request "r".
    /// </summary>
    public static Request Request(string method, string json) =>
        JsonConvert.DeserializeObject<Request>("{\"nativeMethod\":\"" + method + "\",\"wnd_handle\":\"1001\",\"processName\":\"notepad\",\"accessibilityType\":\"uiautomation\",\"flow_id\":\"f\",\"finder_request_id\":\"r\"," + json + "}");

    /// <summary>
    /// Every call engages the request's window first, so wnd_handle must parse as an int. A source
    /// cancelled beforehand makes the bridge return null rather than a response.
    /// </summary>
    public static FinderResponse Execute(Request request, bool cancelled = false)
    {
        Engage(Convert.ToInt32(request.wnd_handle));
        var source = new CancellationTokenSource();
        if (cancelled) source.Cancel();
        return FinderBridge.Execute(request, source);
    }

    private static string[] Names(ResponseV1 response) => response.marksHierarchy.Select(m => m.name).ToArray();

    [Fact]
    public void ByTypeFindsTheMatchingElementWithScaledMarks()
    {
        var response = Execute(Request("desktop_get_element_by_type", "\"step\":1,\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\""));

        var mark = response.response.marksHierarchy.Single();
        Assert.Equal(13, response.notificationType);
        Assert.Equal(200, response.response.status);
        Assert.Equal(new[] { "OK", "btnOk", "Cancel" }, new[] { mark.name, mark.automation_id, mark.ns_name });
        // The expected rectangle lies inside the 0,0 to 600,400 root that the same response
        // reports.
        Assert.Equal(new[] { 466, 376, 520, 393 }, new[] { mark.rect_left, mark.rect_top, mark.rect_right, mark.rect_bottom });
        Assert.Equal(new[] { 0, 0, 600, 400 }, new[] { response.response.RootLeft, response.response.RootTop, response.response.RootRight, response.response.RootBottom });
    }

    [Fact]
    public void ByTypeAnswersNotFoundOrNothingWhenCancelled()
    {
        var missing = Execute(Request("desktop_get_element_by_type", "\"step\":2,\"control_type_id\":50003,\"name\":\"Nope\""));
        var cancelled = Execute(Request("desktop_get_element_by_type", "\"step\":3,\"control_type_id\":50000,\"name\":\"OK\""), true);

        Assert.Equal(404, missing.response.status);
        Assert.Empty(missing.response.marksHierarchy);
        // Cancellation gives no response object at all, not a 404 status.
        Assert.Null(cancelled);
    }

    [Fact]
    public void ByConditionAndFirstByTypeSearchTheLiveTree()
    {
        var byCondition = Execute(Request("desktop_get_element_by_condition", "\"step\":4,\"control_type_id\":50011,\"automation_id\":\"Item 1\",\"lookup_scope\":4"));
        var first = Execute(Request("desktop_get_first_element_by_type", "\"step\":5,\"control_type_id\":50011,\"name\":\"Edit\",\"lookup_scope\":4"));

        Assert.Equal(new[] { "File" }, Names(byCondition.response));
        Assert.Equal(new[] { "Edit" }, Names(first.response));

        // With no name given, the first element of type 50011 in tree order is File.
        var firstOfType = Execute(Request("desktop_get_first_element_by_type", "\"step\":14,\"control_type_id\":50011,\"lookup_scope\":4"));
        // Name and LocalizedControlType must both match, which narrows the result to Edit.
        var byLocalizedType = Execute(Request("desktop_get_first_element_by_type", "\"step\":15,\"control_type_id\":50011,\"name\":\"Edit\",\"lookup_scope\":4," +
            "\"attributes\":[{\"attribute\":\"LocalizedControlType\",\"value\":\"menu item\",\"type\":\"=\"}]"));
        // The menu bar's lookup_id serves as the root of the next request. Scope 2 is
        // TreeScope_Children, and with lookup_first_element it yields the first child, File.
        var menuBar = Execute(Request("desktop_get_element_by_condition", "\"step\":16,\"control_type_id\":50010,\"automation_id\":\"MenuBar\",\"lookup_scope\":4")).response.marksHierarchy.Single();
        var firstUnderMenuBar = Execute(Request("desktop_get_element_by_condition", "\"step\":17,\"control_type_id\":50011,\"lookup_scope\":2,\"lookup_first_element\":true,\"lookup_id\":" + menuBar.lookup_id));

        Assert.Equal(new[] { "File" }, Names(firstOfType.response));
        Assert.Equal(new[] { "Edit" }, Names(byLocalizedType.response));
        Assert.Equal(new[] { "File" }, Names(firstUnderMenuBar.response));
    }

    [Fact]
    public void AutomaticCssSelectorsAnswerSingleAndMultiFinds()
    {
        // The name "Nope" misses, so the answer comes from automated_css_selectors (name OK).
        var automatic = Execute(Request("desktop_get_element_by_type", "\"step\":18,\"control_type_id\":50000,\"name\":\"Nope\",\"isAutomaticCssSelectorRequest\":true," +
            "\"automated_css_selectors\":{\"control_type_id\":50000,\"step\":18,\"attributes\":[{\"attribute\":\"name\",\"value\":\"OK\",\"type\":\"=\"}]}"));
        // The normal find already matches, so the selectors, which would miss, do not change the
        // answer.
        var normal = Execute(Request("desktop_get_element_by_type", "\"step\":19,\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\",\"isAutomaticCssSelectorRequest\":true," +
            "\"automated_css_selectors\":{\"control_type_id\":50000,\"step\":19,\"attributes\":[{\"attribute\":\"name\",\"value\":\"Nope\",\"type\":\"=\"}]}"));

        // Sub-request 271 falls back to its own selectors; 272 has none and matches by name
        // directly.
        var multi = Execute(Request("desktop_get_elements_for_multifind", "\"step\":27,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"Nope\",\"step\":271,\"flow_id\":\"f\",\"automated_css_selectors\":" +
            "{\"control_type_id\":50000,\"step\":271,\"flow_id\":\"f\",\"attributes\":[{\"attribute\":\"name\",\"value\":\"OK\",\"type\":\"=\"}]}}," +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"Cancel\",\"step\":272,\"flow_id\":\"f\"}]"));

        Assert.Equal(new[] { "OK" }, Names(automatic.response));
        Assert.Equal(new[] { "OK" }, Names(normal.response));
        Assert.Equal(new[] { "OK" }, Names(multi.multi_find_response[0]));
        Assert.Equal(new[] { "Cancel" }, Names(multi.multi_find_response[1]));
    }

    [Fact]
    public void MultiFindAnswersEachSubRequest()
    {
        var response = Execute(Request("desktop_get_elements_for_multifind", "\"step\":6,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\",\"step\":61,\"flow_id\":\"f\"}," +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"Missing\",\"automation_id\":\"zz\",\"step\":62,\"flow_id\":\"f\"}]"));

        // There is one status per sub-request, in request order, and a miss does not stop the rest
        // of the batch.
        Assert.Equal(new[] { 200, 404 }, response.multi_find_response.Select(r => r.status));
        Assert.Equal(new[] { "OK" }, Names(response.multi_find_response[0]));
    }

    [Fact]
    public void EditorMultiFindMatchesEachRequestOnItsOwnProperty()
    {
        // Each sub-request gives a different single property (class_name, automation_id, name) and
        // is matched on that one. Only the first two results are checked.
        var response = Execute(Request("desktop_get_elements_for_multifind", "\"step\":63,\"isEditor\":true,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50004,\"class_name\":\"Edit\",\"step\":631,\"flow_id\":\"f\"}," +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"automation_id\":\"btnOk\",\"step\":632,\"flow_id\":\"f\"}," +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"Nope\",\"step\":633,\"flow_id\":\"f\"}]"));

        Assert.Equal(new[] { "Text Editor" }, Names(response.multi_find_response[0]));
        Assert.Equal(new[] { "OK" }, Names(response.multi_find_response[1]));
    }

    [Fact]
    public void SegmentationMultiFindMatchesCssAttributes()
    {
        var response = Execute(Request("desktop_get_elements_for_multifind_segmentation", "\"step\":7,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type\":\"button\",\"control_type_id\":50000,\"step\":71,\"flow_id\":\"f\",\"is_display_selector_flow\":true,\"attributes\":[{\"attribute\":\"name\",\"value\":\"OK\",\"type\":\"=\"}]}," +
            "{\"processName\":\"notepad\",\"control_type\":\"button\",\"control_type_id\":50000,\"step\":72,\"flow_id\":\"f\",\"is_display_selector_flow\":true,\"attributes\":[{\"attribute\":\"name\",\"value\":\"Nope\",\"type\":\"=\"}]}]"));

        Assert.Equal(new[] { 200, 404 }, response.multi_find_response.Select(r => r.status));
        Assert.Equal(new[] { "OK" }, Names(response.multi_find_response[0]));
    }

    [Fact]
    public void SegmentationOverTheLiveTreeTakesSelectorsWithoutAttributes()
    {
        Engage(1001);
        // A selector without attributes is matched by control type alone, giving both buttons in
        // tree order.
        var requests = new List<MultiFindRequest> { new MultiFindRequest { transaction_id = "r", wnd_handle = "1001", request = Request("", "\"step\":73,\"control_type_id\":50000,\"is_display_selector_flow\":true") } };

        var response = new FinderV3().FindAllElementsByConditionForSegmentation(requests, (IntPtr)1001, CancellationToken.None).Single();

        Assert.Equal(200, response.status);
        Assert.Equal(new[] { "OK", "Cancel" }, Names(response));
    }

    [Fact]
    public void CustomChildrenAnswerOnlyTheirOwnRequest()
    {
        Engage(5002);
        // The window is overridden to 5002 because Request always fills in 1001.
        Func<string, MultiFindRequest> request = json => new MultiFindRequest { transaction_id = "r", wnd_handle = "5002", process_id = Process.GetCurrentProcess().Id, request = Request("", json).With(r => r.wnd_handle = "5002") };
        // The three requests are: all 50025 children, the first such child only, and a request
        // that misses.
        var children = new[] { "\"step\":74,\"control_type_id\":50025,\"lookup_scope\":2", "\"step\":75,\"control_type_id\":50025,\"lookup_scope\":2,\"lookup_first_element\":true", "\"step\":76,\"control_type_id\":50000,\"name\":\"Nope\"" };
        var batch = children.Select(request).ToList();
        // These are the same requests sent through the first-generation router, which gives a miss
        // a 404 entry instead.
        var firstGeneration = children.Select(c => request(c + ",\"native_finder_version\":\"v1\",\"is_display_selector_flow\":true")).ToList();

        // Results are written into each MultiFindRequest.response; a miss leaves it null, not a
        // 404.
        new FinderV3().FindAllElementsByConditionForMultiFind(batch, (IntPtr)5002, new Dictionary<object, MarksV1>(), false, CancellationToken.None);
        // The reply is keyed by position counting from 1 ("1", "2", "3"), in request order.
        var reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(
            MultiFinderRouter.Instance.GetElementsforMultiFind(firstGeneration, false, (IntPtr)5002, (IntPtr)5002, CancellationToken.None));

        Assert.Equal(new[] { "Tile A", "Tile B" }, Names(JsonConvert.DeserializeObject<ResponseV1>(batch[0].response)));
        Assert.Equal(new[] { "Tile A" }, Names(JsonConvert.DeserializeObject<ResponseV1>(batch[1].response)));
        Assert.Null(batch[2].response);
        Assert.Equal(new[] { "Tile A", "Tile B" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["1"])));
        Assert.Equal(new[] { "Tile A" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["2"])));
        Assert.Equal(404, JsonConvert.DeserializeObject<ResponseV1>(reply["3"]).status);
    }

    [Fact]
    public void CssSelectorsFindDirectHierarchicalAndNthChildSteps()
    {
        // startsWith "Ed" matches Edit but not File.
        var direct = Execute(Request("desktop_get_element_by_type", "\"step\":8,\"is_display_selector_flow\":true,\"cssRequest\":" +
            "{\"control_type_id\":50011,\"attributes\":[{\"attribute\":\"name\",\"value\":\"Ed\",\"type\":\"startsWith\"}]}"));
        // next_desktop_selector searches only under the element matched by the outer selector.
        var hierarchical = Execute(Request("desktop_get_element_by_type", "\"step\":9,\"is_display_selector_flow\":true,\"cssRequest\":" +
            "{\"control_type_id\":50010,\"attributes\":[{\"attribute\":\"automation_id\",\"value\":\"MenuBar\",\"type\":\"=\"}]," +
            "\"next_desktop_selector\":{\"control_type_id\":50011,\"lookup_scope\":2,\"attributes\":[{\"attribute\":\"name\",\"value\":\"File\",\"type\":\"=\"}]}}"));
        // child_index counts from 1 here: File is the first menu item, so 2 selects Edit. The
        // empty class_name condition is part of the selector and still matches both items.
        var nthChild = Execute(Request("desktop_get_element_by_type", "\"step\":10,\"is_display_selector_flow\":true,\"cssRequest\":" +
            "{\"control_type_id\":50010,\"attributes\":[{\"attribute\":\"automation_id\",\"value\":\"MenuBar\",\"type\":\"=\"}]," +
            "\"next_desktop_selector\":{\"control_type_id\":50011,\"child_index\":2,\"attributes\":[{\"attribute\":\"class_name\",\"value\":\"\",\"type\":\"=\"}]}}"));

        Assert.Equal(new[] { "Edit" }, Names(direct.response));
        Assert.Equal(new[] { "File" }, Names(hierarchical.response));
        Assert.Equal(new[] { "Edit" }, Names(nthChild.response));
    }

    [Fact]
    public void FirstGenerationRouterFindsByTypeAndByCssOverTheElementTree()
    {
        Engage(1001);
        var requests = new[]
        {
            "\"step\":11,\"native_finder_version\":\"v1\",\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\"",
            "\"step\":12,\"native_finder_version\":\"v1\",\"is_display_selector_flow\":true,\"control_type_id\":50004,\"attributes\":[{\"attribute\":\"name\",\"value\":\"Editor\",\"type\":\"endsWith\"}]",
            "\"step\":13,\"native_finder_version\":\"v2\",\"control_type_id\":50011,\"name\":\"Edit\",\"automation_id\":\"Item 2\""
        }.Select(r => new MultiFindRequest { transaction_id = "r", request = Request("", r) }).ToList();

        var reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(
            MultiFinderRouter.Instance.GetElementsforMultiFind(requests, false, (IntPtr)1001, (IntPtr)1001, CancellationToken.None));

        // Besides the per-request keys, the reply carries a "multi_find_response" flag as the
        // string "true". The v2 request at step 13 is answered in the same batch.
        Assert.Equal("true", reply["multi_find_response"]);
        var byType = JsonConvert.DeserializeObject<ResponseV1>(reply["1"]);
        Assert.Equal(new[] { "OK" }, Names(byType));
        Assert.Equal(466, byType.marksHierarchy.Single().rect_left);
        Assert.Equal(new[] { "Text Editor" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["2"])));
        Assert.Equal(new[] { "Edit" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["3"])));
    }

    [Fact]
    public void FirstGenerationRouterAnswersAWildcardOnAPropertyNoElementHasAndEndsAStoppedWalk()
    {
        Engage(1001);
        // No element has help text, so the first request gives 404 while the second is still
        // answered.
        var requests = new[]
        {
            "\"step\":14,\"native_finder_version\":\"v1\",\"is_display_selector_flow\":true,\"control_type_id\":50000,\"attributes\":[{\"attribute\":\"help_text\",\"value\":\"Save\",\"type\":\"startsWith\"}]",
            "\"step\":15,\"native_finder_version\":\"v1\",\"is_display_selector_flow\":true,\"control_type_id\":50004,\"attributes\":[{\"attribute\":\"name\",\"value\":\"Editor\",\"type\":\"endsWith\"}]"
        }.Select(r => new MultiFindRequest { transaction_id = "r", request = Request("", r) }).ToList();

        var reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(
            MultiFinderRouter.Instance.GetElementsforMultiFind(requests, false, (IntPtr)1001, (IntPtr)1001, CancellationToken.None));
        MultiFinderRouter.Instance.GetElementsforMultiFind(requests, false, (IntPtr)1001, (IntPtr)1001, new CancellationToken(true));

        Assert.Equal(404, JsonConvert.DeserializeObject<ResponseV1>(reply["1"]).status);
        Assert.Equal(new[] { "Text Editor" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["2"])));
        Assert.False(ElementTreeCache.GetElementTreeCache().isCacheWalkActive);
    }

    /// <summary>
    /// The step comes from the window: 20 + hwnd % 7. Windows 1001 (1001 % 7 = 0) give step 20,
    /// 2001 gives 26 and 6001 gives 22. So requests to the same window share a step.
    /// </summary>
    private static Request AppRequest(string process, int hwnd, string json) =>
        Request("desktop_get_element_by_type", "\"step\":" + (20 + hwnd % 7) + "," + json)
            .With(r => { r.processName = process; r.wnd_handle = hwnd.ToString(); });

    [Fact]
    public void ApplicationStrategiesArePickedByProcessName()
    {
        // The path is JSON inside a JSON string. Each \\\" in C# becomes \" in the request, which
        // decodes to a quote inside the traversal_path value.
        const string chartSave = "\"traversal_path\":\"{\\\"ControlType\\\":50032,\\\"Name\\\":\\\"Patient Chart\\\",\\\"ChildElement\\\":{\\\"ControlType\\\":50000,\\\"Name\\\":\\\"Save\\\"}}\"";
        // Excel is matched by its value pattern "42" even though the name "other" matches nothing,
        // which yields cell B2.
        var excel = Execute(AppRequest("EXCEL", 2001, "\"control_type_id\":50029,\"name\":\"other\",\"value_pattern\":\"42\""));
        const string editPath = "\"control_type_id\":50011,\"name\":\"other\",\"find_first_traversal_path\":" +
            "\"{\\\"Name\\\":\\\"Application\\\",\\\"AutomationId\\\":\\\"MenuBar\\\",\\\"ControlType\\\":50010,\\\"ChildElement\\\":{\\\"ControlType\\\":50011,\\\"Index\\\":1}}\"";
        // These three process names all resolve the find_first_traversal_path to the same Edit
        // item.
        var alnevan = Execute(AppRequest("alnevan.windows", 1001, editPath));
        var teams = Execute(AppRequest("ms-teams", 1001, editPath));
        var brarilia = Execute(AppRequest("Brarilia.UI.Shell", 1001, editPath));
        var axium = Execute(AppRequest("axium", 6001, "\"control_type_id\":50000,\"name\":\"Save\",\"automation_id\":\"save\"," + chartSave));
        var cornerstone = Execute(AppRequest("cstone", 6001, "\"control_type_id\":50000,\"name\":\"Save\",\"automation_id\":\"save\"," + chartSave));

        Assert.Equal(new[] { "B2" }, Names(excel.response));
        Assert.Equal(new[] { "Edit" }, Names(alnevan.response));
        Assert.Equal(new[] { "Edit" }, Names(teams.response));
        Assert.Equal(new[] { "Edit" }, Names(brarilia.response));
        // The same request gives one mark (left 13) under axium and two under cstone, so the
        // process name alone picks the strategy.
        Assert.Equal(new[] { 13 }, axium.response.marksHierarchy.Select(m => m.rect_left));
        Assert.Equal(2, cornerstone.response.marksHierarchy.Count);
    }

    [Fact]
    public void ExcelHyperlinkNamedWithFollowedAtTheEndIsSearchedToTheEnd()
    {
        // A hyperlink name ending in " followed" must still end in 404 when nothing matches.
        var followed = Execute(AppRequest("EXCEL", 2001, "\"control_type_id\":50005,\"name\":\"Sales followed\""));

        Assert.Equal(404, followed.response.status);
    }

    [Fact]
    public void EnablingAccessibilityEngagesTheWindow()
    {
        int pid = Process.GetCurrentProcess().Id;
        while (ShadowUIManager.IsPopulateInProgress()) Thread.Sleep(20);
        AccesibilityUtil.EnableAccessibility("uiautomation", (IntPtr)6001, false, pid);
        var engaged = AutomationUtil.GetActiveWindowHandle();
        new AccessibilityUtil2().EnableAccessibility((IntPtr)7001, pid);
        while (ShadowUIManager.IsPopulateInProgress()) Thread.Sleep(20);

        Assert.Equal((IntPtr)6001, engaged);
        Assert.Equal(4, ShadowUIManager.GetFor((IntPtr)6001).ElementsCount);
        Assert.Equal((IntPtr)6001, AutomationUtil.GetActiveWindowHandle());
    }

    [Fact]
    public void EnablingSapGuiTurnsOnItsScriptingForTheUser()
    {
        const string security = @"SOFTWARE\SAP\SAPGUI Front\SAP Frontend Server\Security";
        // This writes to the real current-user registry hive. UserScripting starts at 0, so a 1
        // afterwards can only come from EnableAccessibility.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(security))
        {
            key.SetValue("UserScripting", 0);
            AccesibilityUtil.EnableAccessibility("sapgui", (IntPtr)1001, false, Process.GetCurrentProcess().Id);

            Assert.Equal(1, key.GetValue("UserScripting"));
            Assert.Equal(0, key.GetValue("WarnOnAttach"));
        }
        // The whole SOFTWARE\SAP tree is removed so the next run starts without the key.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SAP");
    }

    [Fact]
    public void StructureChangesKeepTheShadowCache()
    {
        Engage(1001);
        var automation = (UIAutomationClient.CUIAutomation)AutomationUtil.GetAutomation();
        var ok = UIAutomationTests.Find((IntPtr)1001, "btnOk");
        var pane = AutomationUtil.GetWalker().GetParentElement(ok);
        // This goes to FinderBridge directly rather than through Execute. Engaging the window
        // between events would refill the shadow cache and hide what the event did.
        Func<int, FinderResponse> findOk = step => FinderBridge.Execute(Request("desktop_get_element_by_type", "\"step\":" + step +
            ",\"is_display_selector_flow\":true,\"cssRequest\":{\"control_type_id\":50000,\"attributes\":[{\"attribute\":\"name\",\"value\":\"OK\",\"type\":\"=\"}]}"), new CancellationTokenSource());

        // ChildRemoved on the pane, carrying OK's runtime id, drops OK from the shadow cache only.
        // The live element stays, yet the cache-backed CSS find gives 404 until ChildAdded
        // restores it.
        automation.RaiseStructureChangedEvent(pane, UIAutomationClient.StructureChangeType.StructureChangeType_ChildRemoved, ok.GetRuntimeId());
        var afterRemoval = findOk(30);
        automation.RaiseStructureChangedEvent(ok, UIAutomationClient.StructureChangeType.StructureChangeType_ChildAdded, ok.GetRuntimeId());
        var afterAddition = findOk(31);

        Assert.Equal(404, afterRemoval.response.status);
        Assert.Equal(new[] { "OK" }, Names(afterAddition.response));
    }

    [Fact]
    public void StructureHandlersOfAWindowWithoutACacheAreAddedOnceAndReleased()
    {
        Engage(1001);
        // Registering twice checks that the handler for 7001 is added only once.
        for (int i = 0; i < 2; i++)
        {
            ShadowUIManager.CreateStructureChangeEventForTheCurrentApplication((IntPtr)7001, (IntPtr)7001);
            while (ShadowUIManager.IsPopulateInProgress()) Thread.Sleep(20);
        }
        ShadowUIManager.Cleanup((IntPtr)7001);
        var ok = UIAutomationTests.Find((IntPtr)1001, "btnOk");

        ((UIAutomationClient.CUIAutomation)AutomationUtil.GetAutomation()).RaiseStructureChangedEvent(ok, UIAutomationClient.StructureChangeType.StructureChangeType_ChildrenReordered, ok.GetRuntimeId());

        Assert.False(ShadowUIManager.ShadowUIExists((IntPtr)7001));
    }

    [Fact]
    public void TreeWalkPopulateGoesOnPastALeadingScrollBar()
    {
        // The algorithm is a static setting, so it is set only around this engage and then reset
        // for the other tests.
        CommonUtil.ShadowCachePopulateAlgo = "tree-walk";
        Engage(5001);
        CommonUtil.ShadowCachePopulateAlgo = null;

        var next = ShadowUIManager.GetFor((IntPtr)5001).Find(new FinderQueryData { ControlType = 50000, Name = "Next", AutomationId = "next" });

        // Next is still found, although a scroll bar comes before it in the tree.
        Assert.Equal(new[] { "Next" }, next.Select(e => e.CurrentName));
    }

    [Fact]
    public void OneShotCacheIsRebuiltAfterTheUiSettles()
    {
        CommonUtil.ShadowUiType = "OneShot";
        Engage(8001);
        var snapshot = ((ShadowUI)ShadowUIManager.GetFor((IntPtr)8001)).controlTypeRuntimeIdDictionary;
        var apply = UIAutomationTests.Find((IntPtr)8001, "apply");

        ((UIAutomationClient.CUIAutomation)AutomationUtil.GetAutomation()).RaiseStructureChangedEvent(apply, UIAutomationClient.StructureChangeType.StructureChangeType_ChildAdded, apply.GetRuntimeId());
        // This waits 2.5 s so the OneShot cache can rebuild after the event. NotSame then checks
        // for a new dictionary instance, not for different contents.
        Thread.Sleep(2500);
        CommonUtil.ShadowUiType = null;

        Assert.NotSame(snapshot, ((ShadowUI)ShadowUIManager.GetFor((IntPtr)8001)).controlTypeRuntimeIdDictionary);
    }

    [Fact]
    public void OneShotEventQueueGoesOnAfterAFailingEvent()
    {
        var resolved = new List<int>();
        var queue = new ZalsaNor.Finder.Shadowui.OneShotCache.HoneybeeEventQueue<int>(e =>
        {
            if (e == 1) throw new InvalidOperationException("first event fails");
            // The handler runs on the queue's thread, hence the lock around the shared list.
            lock (resolved) resolved.Add(e);
        });
        queue.Start();
        queue.Put(1);
        queue.Put(2);
        // This polls for at most 100 × 20 ms = 2 s for the second event.
        for (int i = 0; i < 100 && resolved.Count == 0; i++) Thread.Sleep(20);
        queue.Shutdown();

        Assert.Equal(new[] { 2 }, resolved);
    }

    [Fact]
    public void TargetApplicationDetailsGiveTheLocale()
    {
        Engage(1001);
        var bridge = new FinderBridgeV2(new FinderFactoryV2(new AccessibilityUtil2()));

        // All three ways of building the bridge must give the same locale for the current process,
        // with no accessibility type set.
        var details = bridge.GetTargetAppDetails(Request("", "\"step\":40").With(r => { r.accessibilityType = null; r.processId = Process.GetCurrentProcess().Id; }));
        var byDefaultFactory = new FinderBridgeV2(new FinderFactoryV2()).GetTargetAppDetails(Request("", "\"step\":41").With(r => { r.accessibilityType = null; r.processId = Process.GetCurrentProcess().Id; }));
        var byDefaultBridge = new FinderBridgeV2().GetTargetAppDetails(Request("", "\"step\":42").With(r => { r.accessibilityType = null; r.processId = Process.GetCurrentProcess().Id; }));

        Assert.Equal("en-US", details.locale);
        Assert.Equal("en-US", byDefaultFactory?.locale);
        Assert.Equal("en-US", byDefaultBridge?.locale);
    }

    [Fact]
    public void CachedElementsOfAnEarlierFindAreDescribedAgain()
    {
        Engage(1001);
        var earlier = new List<MultiFindRequest> { new MultiFindRequest { transaction_id = "r", request = Request("", "\"step\":50,\"native_finder_version\":\"v1\",\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\"") } };
        // A v1 find at step 50 of flow "f" caches OK. A stable request for the same step and flow,
        // under a different name, is then answered from that cache.
        MultiFinderRouter.Instance.GetElementsforMultiFind(earlier, false, (IntPtr)1001, (IntPtr)1001, CancellationToken.None);

        var again = Execute(Request("desktop_get_elements_for_multifind", "\"step\":5,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"renamed\",\"step\":50,\"flow_id\":\"f\",\"is_element_stable\":true}]"));

        Assert.Equal(new[] { "OK" }, Names(again.multi_find_response.Single()));
    }

    [Fact]
    public void AMissOfAnotherFlowDropsTheCachedElementsOfTheEarlierFlow()
    {
        Engage(1001);
        var earlier = new List<MultiFindRequest> { new MultiFindRequest { transaction_id = "r", request = Request("", "\"step\":51,\"native_finder_version\":\"v1\",\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\"") } };
        MultiFinderRouter.Instance.GetElementsforMultiFind(earlier, false, (IntPtr)1001, (IntPtr)1001, CancellationToken.None);

        // A find of flow "g" in between drops flow "f"'s cached elements, so the same request as
        // before gives 404.
        Execute(Request("desktop_get_elements_for_multifind", "\"step\":5,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"OK\",\"step\":52,\"flow_id\":\"g\",\"is_element_stable\":true}]"));
        var again = Execute(Request("desktop_get_elements_for_multifind", "\"step\":5,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"renamed\",\"step\":51,\"flow_id\":\"f\",\"is_element_stable\":true}]"));

        Assert.Equal(404, again.multi_find_response.Single().status);
    }

    [Fact]
    public void FirstGenerationFinderCalls()
    {
        Engage(1001);
        IFinder finder = new FinderV2();
        var ok = UIAutomationTests.Find((IntPtr)1001, "btnOk");

        var byType = JsonConvert.DeserializeObject<ResponseV1>(finder.GetElements((IntPtr)1001, (IntPtr)1001, Request("", "\"step\":60,\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\""), CancellationToken.None));

        Assert.Equal(new[] { "OK" }, Names(byType));
        Assert.Equal(new[] { 466, 376, 520, 393 }, byType.marksHierarchy.Select(m => new[] { m.rect_left, m.rect_top, m.rect_right, m.rect_bottom }).Single());
        Assert.Equal("OK", finder.GetItemByAID((IntPtr)1001, "btnOk", 50000).GetCurrentName());
        Assert.Equal("Edit", finder.GetItemByName((IntPtr)1001, "Edit", 50011, null).GetCurrentName());
        Assert.Equal("OK", finder.GetItemByRunTimeId((IntPtr)1001, ok.GetRuntimeId()).GetCurrentName());
        Assert.Equal("OK", finder.GetItemByBoundingRect((IntPtr)1001, ok.CurrentBoundingRectangle).GetCurrentName());
        // The runtime id is written out as a JSON int array, which relies on GetRuntimeId
        // returning int[].
        Assert.Equal("OK", finder.ProcessFoundElement((IntPtr)1001, "", Request("", "\"control_type_id\":50000,\"runtime_id\":[" + string.Join(",", (int[])ok.GetRuntimeId()) + "]"), CancellationToken.None).GetCurrentName());
        // An unknown automation id gives null rather than throwing.
        Assert.Null(finder.GetItemByAID((IntPtr)1001, "nothing", 50000));

        var menuBar = JsonConvert.DeserializeObject<ResponseV1>(finder.GetElements((IntPtr)1001, (IntPtr)1001, Request("", "\"step\":66,\"control_type_id\":50010,\"automation_id\":\"MenuBar\""), CancellationToken.None)).marksHierarchy.Single();
        var firstUnderMenuBar = finder.GetElementsByCondition((IntPtr)1001, (IntPtr)1001, "", Request("", "\"step\":67,\"control_type_id\":50011,\"lookup_scope\":2,\"lookup_first_element\":true,\"lookup_id\":" + menuBar.lookup_id));
        Assert.Equal(new[] { "File" }, Names(JsonConvert.DeserializeObject<ResponseV1>(firstUnderMenuBar)));
    }

    [Fact]
    public void ByTypeFallsBackToTheLiveNameSearchAndTheTraversalPath()
    {
        // This is set before GetPath, which reads the picked element's window.
        CommonUtil.PickedElementWindowHandle = (IntPtr)1001;
        var path = ElementTraversalPathExtractor.GetPath(UIAutomationTests.Find((IntPtr)1001, "btnOk")).Replace("\"", "\\\"");
        // With the name treated as reliable, the live name search finds Help in window 2001. The
        // flag is reset right after.
        CommonUtil.IsNamePropertyReliable = true;
        var byName = Execute(Request("desktop_get_element_by_type", "\"step\":70,\"control_type_id\":50000,\"name\":\"Help\"").With(r => r.wnd_handle = "2001"));
        CommonUtil.IsNamePropertyReliable = false;
        // The name "Nothing" misses, so only the traversal path can locate OK. Its quotes are
        // escaped so it fits inside the JSON string.
        var byPath = Execute(Request("desktop_get_element_by_type", "\"step\":71,\"control_type_id\":50000,\"name\":\"Nothing\",\"traversal_path\":\"" + path + "\""));

        Assert.Equal(new[] { "Help" }, Names(byName.response));
        Assert.Equal(new[] { "OK" }, Names(byPath.response));
    }

    [Fact]
    public void CacheMatchingIsFuzzyAboveTheThreshold()
    {
        Engage(1001);
        var cache = ShadowUIManager.GetFor((IntPtr)1001);
        var near = new FinderQueryData { ControlType = 50004, Name = "Text Edxxxx", AutomationId = "15" };

        // At 50 % "Text Edxxxx" is accepted as "Text Editor"; at 80 % it is rejected, and "Zext"
        // misses as well.
        cache.MinPercentageMatchNeeded = 50;
        var loose = cache.Find(near);
        cache.MinPercentageMatchNeeded = 80;
        var strict = cache.Find(near);
        var far = cache.Find(new FinderQueryData { ControlType = 50004, Name = "Zext", AutomationId = "99" });

        Assert.Equal("Text Editor", loose.Single().CurrentName);
        Assert.Empty(strict);
        Assert.Empty(far);
    }

    [Fact]
    public void FailuresAnswerWithInternalErrors()
    {
        // Window 4242 gives a 500 for the single find and one 500 for each sub-request.
        var single = FinderBridge.Execute(Request("desktop_get_element_by_type", "\"step\":80").With(r => r.wnd_handle = "4242"), new CancellationTokenSource());
        var multi = FinderBridge.Execute(Request("desktop_get_elements_for_multifind", "\"step\":81,\"multi_find_request\":[{\"step\":82},{\"step\":83}]").With(r => r.wnd_handle = "4242"), new CancellationTokenSource());

        Assert.Equal(500, single.response.status);
        Assert.Equal(new[] { 500, 500 }, multi.multi_find_response.Select(r => r.status));
    }
}
