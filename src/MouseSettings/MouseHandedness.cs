/*
 * Members serialize by their exact lowercase names, the same strings that the page sends.
 */
using System.Text.Json.Serialization;

namespace DrasaTra.MouseSettings;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MouseHandedness
{
    left,
    right
}
