using System.Text.Json;

namespace DrasaTra.Tests;

/// <summary>The bridge's own rules, whichever device bridge registers.</summary>
public class KioskBridgeTests
{
    [Fact]
    public async Task UnregisteredOrMalformedQueriesAnswerNull()
    {
        var bridge = new KioskBridge();

        Assert.Null(await Page.Query(bridge, "nobodyRegisteredThis"));
        Assert.Null(await bridge.Query("not json"));
    }

    [Fact]
    public async Task ArgumentsOfTheWrongCountOrTypeAnswerNull()
    {
        var bridge = new KioskBridge();
        // Registered as MainWindow registers checkServerURL: one argument, as the JSON element it arrives as.
        bridge.RegisterQuery("echo", [typeof(JsonElement)], args => ((JsonElement)args[0]!).GetString());
        bridge.RegisterQuery("echoString", [typeof(string)], args => args[0]);

        Assert.Equal("\"https://exam.test\"", await Page.Query(bridge, "echo", "https://exam.test"));
        Assert.Null(await Page.Query(bridge, "echo"));
        Assert.Null(await Page.Query(bridge, "echo", "a", "b"));
        Assert.Null(await Page.Query(bridge, "echo", [null]));
        Assert.Null(await Page.Query(bridge, "echoString", "text"));
    }

    [Fact]
    public void NotifyOfAnUnregisteredTypeThrowsNothing()
    {
        var bridge = new KioskBridge();

        Page.Notify(bridge, "NobodyListens", 1);
        bridge.Notify("not json");
    }
}
