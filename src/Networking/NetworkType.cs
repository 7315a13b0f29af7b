/*
 * Members serialize by their exact lowercase names through the attribute's converter.
 */
using System.Text.Json.Serialization;

namespace DrasaTra.Networking;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NetworkType
{
    /// <summary>
    /// Zero is the enum's default, so unset values read as unknown.
    /// </summary>
    unknown = 0,
    ethernet = 1,
    wifi = 2
}
