/*
 * Pointer-settings snapshot for the web interface. A null IsTapClick, meaning no touchpad data, is
 * left out of the JSON.
 */
namespace DrasaTra.MouseSettings;

public record struct MouseSettingsState(
    MouseHandedness MouseHandedness,
    int Speed,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        bool? IsTapClick);
