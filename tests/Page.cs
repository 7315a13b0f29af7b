using System.Text.Json;
using DrasaTra;

namespace DrasaTra.Tests;

/// <summary>Calls the bridge as the page does, with {"type": ..., "body": [...]}.</summary>
internal static class Page
{
    public static Task<string?> Query(KioskBridge bridge, string type, params object?[] body) =>
        bridge.Query(JsonSerializer.Serialize(new { type, body }));

    public static void Notify(KioskBridge bridge, string type, params object?[] body) =>
        bridge.Notify(JsonSerializer.Serialize(new { type, body }));

    /// <summary>Collects what the host sends to the page.</summary>
    public static List<string> Listen(KioskBridge bridge)
    {
        var sent = new List<string>();
        bridge.ClientNotification += (_, payload) => sent.Add(payload);
        return sent;
    }
}
