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
public class FinderTests
{
    public FinderTests()
    {
        StandinDesktop.Use();
        ProcessUtil.TrackProcess(Process.GetCurrentProcess().Id);
    }

    public static void Engage(int hwnd)
    {
        AccesibilityUtil.EnableAccessibility((IntPtr)hwnd, false, Process.GetCurrentProcess().Id);
        while (ShadowUIManager.IsPopulateInProgress()) Thread.Sleep(20);
    }

    public static Request Request(string method, string json) =>
        JsonConvert.DeserializeObject<Request>("{\"nativeMethod\":\"" + method + "\",\"wnd_handle\":\"1001\",\"processName\":\"notepad\",\"accessibilityType\":\"uiautomation\",\"flow_id\":\"f\",\"finder_request_id\":\"r\"," + json + "}");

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
        Assert.Null(cancelled);
    }

    [Fact]
    public void ByConditionAndFirstByTypeSearchTheLiveTree()
    {
        var byCondition = Execute(Request("desktop_get_element_by_condition", "\"step\":4,\"control_type_id\":50011,\"automation_id\":\"Item 1\",\"lookup_scope\":4"));
        var first = Execute(Request("desktop_get_first_element_by_type", "\"step\":5,\"control_type_id\":50011,\"name\":\"Edit\",\"lookup_scope\":4"));

        Assert.Equal(new[] { "File" }, Names(byCondition.response));
        Assert.Equal(new[] { "Edit" }, Names(first.response));
    }

    [Fact]
    public void MultiFindAnswersEachSubRequest()
    {
        var response = Execute(Request("desktop_get_elements_for_multifind", "\"step\":6,\"multi_find_request\":[" +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"OK\",\"automation_id\":\"btnOk\",\"step\":61,\"flow_id\":\"f\"}," +
            "{\"processName\":\"notepad\",\"control_type_id\":50000,\"name\":\"Missing\",\"automation_id\":\"zz\",\"step\":62,\"flow_id\":\"f\"}]"));

        Assert.Equal(new[] { 200, 404 }, response.multi_find_response.Select(r => r.status));
        Assert.Equal(new[] { "OK" }, Names(response.multi_find_response[0]));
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
    public void CssSelectorsFindDirectHierarchicalAndNthChildSteps()
    {
        var direct = Execute(Request("desktop_get_element_by_type", "\"step\":8,\"is_display_selector_flow\":true,\"cssRequest\":" +
            "{\"control_type_id\":50011,\"attributes\":[{\"attribute\":\"name\",\"value\":\"Ed\",\"type\":\"startsWith\"}]}"));
        var hierarchical = Execute(Request("desktop_get_element_by_type", "\"step\":9,\"is_display_selector_flow\":true,\"cssRequest\":" +
            "{\"control_type_id\":50010,\"attributes\":[{\"attribute\":\"automation_id\",\"value\":\"MenuBar\",\"type\":\"=\"}]," +
            "\"next_desktop_selector\":{\"control_type_id\":50011,\"lookup_scope\":2,\"attributes\":[{\"attribute\":\"name\",\"value\":\"File\",\"type\":\"=\"}]}}"));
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

        Assert.Equal("true", reply["multi_find_response"]);
        Assert.Equal(new[] { "OK" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["1"])));
        Assert.Equal(new[] { "Text Editor" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["2"])));
        Assert.Equal(new[] { "Edit" }, Names(JsonConvert.DeserializeObject<ResponseV1>(reply["3"])));
    }
}
