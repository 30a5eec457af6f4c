using System;
using System.Linq;
using System.Text;
using CalbeFen;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Requests read from the stream the caller receives, and the replies written on stdout.</summary>
public class MessageTests
{
    /// <summary>
    /// Ends each message in the received stream.
    /// </summary>
    const string End = "#zalvelia_eom#";
    /// <summary>
    /// Holds the unfinished tail between Receive calls. It is passed by ref, so CanProcessMessage
    /// may replace it.
    /// </summary>
    StringBuilder partial = new StringBuilder();
    readonly byte[] buffer = new byte[1024];

    public MessageTests()
    {
        StandinDesktop.Use();
    }

    /// <summary>Hands one received chunk to CanProcessMessage in the receive buffer, as a reader of the stream does.</summary>
    bool Receive(string chunk, out string[] messages)
    {
        var bytes = Encoding.UTF8.GetBytes(chunk);
        // Copied at offset 0 into a 1024-byte buffer, so each chunk must fit in 1024 UTF-8 bytes.
        bytes.CopyTo(buffer, 0);
        return CommonUtil.CanProcessMessage(bytes.Length, ref partial, buffer, out messages);
    }

    void Reply()
    {
        CommonUtil.SerializeandFlushObject(CommonUtil.DummyResponseObj(404, 5, "flow-1", "Element not found"));
        HelperMethods.SendLogToNw("ERROR", "Element not found");
    }

    [Fact]
    public void RequestsEndedByTheDelimiterAreReadAndRepliesGoOutAsJsonLines()
    {
        var first = "{\"nativeMethod\":\"desktop_get_element_by_type\",\"step\":4,\"wnd_handle\":\"1001\",\"attributes\":[{\"attribute\":\"name\",\"value\":\"OK\"}]}";
        var second = "{\"nativeMethod\":\"desktop_get_first_element_by_type\",\"step\":5,\"name\":\"Cancel\"}";

        // No delimiter yet, so it returns false with no messages and keeps the text for the next
        // chunk.
        Assert.False(Receive(first.Substring(0, 30), out var none));
        Assert.True(Receive(first.Substring(30) + End + second + End, out var messages));
        // The JSON object is cut out of each message before it is deserialized.
        var requests = messages.Select(m => CommonUtil.DeserializeRequest(IntPtr.Zero, CommonUtil.ExtractValidJsonRequest(m), "", null, null)).ToArray();
        var lines = StandinDesktop.Console(Reply);

        Assert.Empty(none);
        Assert.Equal(new[] { "desktop_get_element_by_type", "desktop_get_first_element_by_type" }, requests.Select(r => r.nativeMethod));
        Assert.Equal(new[] { 4, 5 }, requests.Select(r => r.step));
        Assert.Equal("1001", requests[0].wnd_handle);
        Assert.Equal("OK", requests[0].attributes.Single().value);
        Assert.Equal("Cancel", requests[1].name);
        // Every field is written, nulls included. DummyResponseObj(404, 5, ...) gives status 404
        // and step 5.
        Assert.Equal("{\"desktop_picker_result\":null,\"marksHierarchy\":[],\"RootLeft\":0,\"RootRight\":0,\"RootTop\":0,\"RootBottom\":0,\"step\":5,\"wnd_handle\":null,\"processId\":0," +
            "\"status\":404,\"flow_id\":\"flow-1\",\"window_details\":null,\"finder_request_id\":null,\"isFinalResult\":false,\"message\":\"Element not found\"}", lines[0]);
        var log = JObject.Parse(lines[1]);
        Assert.Equal(19, (int)log["notificationType"]);
        Assert.Equal("ERROR", (string)log["level"]);
        Assert.Equal(new[] { "MessageTests", "Reply" }, new[] { (string)log["classname"], (string)log["methodname"] });
        Assert.EndsWith(" ERROR MessageTests.Reply - Element not found", (string)log["message"]);
        // Exactly the reply line followed by the log line.
        Assert.Equal(2, lines.Length);
    }

    [Fact]
    public void JoinedMessagesAreSplitAndAnUnfinishedOneWaitsForItsEnd()
    {
        Assert.True(Receive("{\"step\":1}" + End + "{\"step\":2}" + End + "{\"st", out var joined));
        // A delimiter split across chunks ("#zalvelia_" + "eom#") still holds the message back
        // until it is complete.
        Assert.False(Receive("ep\":3}#zalvelia_", out var waiting));
        Assert.True(Receive("eom#", out var ended));

        Assert.Equal(new[] { "{\"step\":1}", "{\"step\":2}" }, joined);
        Assert.Empty(waiting);
        Assert.Equal(new[] { "{\"step\":3}" }, ended);
    }

    [Fact]
    public void TheFirstWholeObjectIsTakenOutOfAMessageAndATruncatedOneGivesNull()
    {
        // The leading CRLF and the second object are dropped; the nested braces stay in the first
        // object.
        Assert.Equal("{\"a\":{\"b\":1}}", CommonUtil.ExtractValidJsonRequest("\r\n{\"a\":{\"b\":1}}{\"c\":2}"));
        // One closing brace short gives null.
        Assert.Null(CommonUtil.ExtractValidJsonRequest("{\"a\":{\"b\":1}"));
    }
}
