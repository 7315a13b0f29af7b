namespace DrasaTra.Audio;

/// <summary>
/// Specifies the data-flow direction for an audio device.
/// </summary>
public static class AudioDeviceFlow
{
    /// <summary>
    /// Identifies an input (capture) device.
    /// </summary>
    public static string Input => "input";

    /// <summary>
    /// Identifies an output (render) device.
    /// </summary>
    public static string Output => "output";
}
