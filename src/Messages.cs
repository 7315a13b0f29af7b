/*
 * The messages that travel between the page and the host, both as {"type": ..., "body": [...]}.
 */
using System.Text.Json.Serialization;

namespace DrasaTra;

/// <summary>
/// A notification from the page (Notify) or to it (NotifyClient). The body is read back as a
/// JsonElement and written from NotifyClient's arguments.
/// </summary>
public record struct Notification
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("body")]
    public object? Body { get; set; }
}

/// <summary>
/// A query from the page; each argument arrives as a JsonElement.
/// </summary>
public record struct Query
{
    public string Type { get; set; }

    public object?[]? Body { get; set; }
}
